/*
 * Builds a TaskExecution through chained setters that each return the builder; Build copies the
 * collected id, parameters, priority and status into a new object.
 */
using System.Collections.Generic;

namespace IxreVia.TaskManager
{
    public class TaskExecutionBuilder
    {
        private int _Id;
        /// <summary>
        /// Build hands over this dictionary by reference, so a builder reused after Build shares it
        /// with every execution it has built.
        /// </summary>
        private Dictionary<string, string> _Parameters = new Dictionary<string, string>();
        private TaskExecution.PriorityEnum _Priority = TaskExecution.PriorityEnum.NORMAL;
        /// <summary>
        /// No setter assigns this, so Build always sets Status to the enum default, PENDING.
        /// </summary>
        private TaskExecution.StatusEnum _Status;

        public TaskExecutionBuilder Id(int value)
        {
            _Id = value; return this;
        }

        public TaskExecutionBuilder Parameter(string name, string value)
        {
            // Dictionary.Add throws ArgumentException on a duplicate name, including a name
            // already added through Parameters.
            _Parameters.Add(name, value); return this;
        }

        public TaskExecutionBuilder Parameters(Dictionary<string, string> value)
        {
            // Merges into the existing entries instead of replacing them; a key that is already
            // present throws, and a null dictionary throws when it is enumerated.
            foreach (string key in value.Keys) {
                _Parameters.Add(key, value[key]);
            }
            return this;
        }

        public TaskExecutionBuilder Priority(TaskExecution.PriorityEnum value)
        {
            _Priority = value; return this;
        }

        public TaskExecution Build()
        {
            return new TaskExecution
            {
                Id = _Id,
                Parameters = _Parameters,
                Priority = _Priority,
                Status = _Status
            };
        }
    }
}
