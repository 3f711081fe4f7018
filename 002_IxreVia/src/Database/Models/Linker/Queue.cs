/*
 * Queued task row holding an action, a status and free-form parameters stored as a JSON object of
 * strings. LoadRelations decodes the Parameters column into DecodedParameters, and the parameter
 * getter and setter work on that map. PreUpdate encodes the map back before the base update runs,
 * so the column and the map agree only after one of those two steps. New rows start with the new
 * status.
 */
using IxreVia.Database;
using IxreVia.Database.Models;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxreVia.Database.Models.Linker
{
    public class Queue : IxreVia.Database.Models.Model
    {
        public long Id;
        public string Object1Id;
        public string Object2Id;
        public string Action;
        /// <summary>
        /// Static fields are initialised before any instance is built, so every new row starts with
        /// the new status.
        /// </summary>
        public string Status = STATUS_NEW;
        public string Message;
        public string Parameters;
        public DateTime NextRunAt;

        public static readonly string ACTION_PUBLISH_PACKAGE_ID = "publish_package_id";

        public static readonly string STATUS_NEW = "new";
        public static readonly string STATUS_PROCEED = "proceed";
        public static readonly string STATUS_ERROR = "error";

        /// <summary>
        /// Actions and statuses not listed in these maps fall back to their raw code in
        /// GetActionName and GetStatusName.
        /// </summary>
        private static readonly Dictionary<string, string> ActionNames = new Dictionary<string, string>() {
            { ACTION_PUBLISH_PACKAGE_ID, "Przekazanie nr listu przewozowego do Allegro" }
        };

        private static readonly Dictionary<string, string> StatusNames = new Dictionary<string, string>() {
            { STATUS_NEW, "Nowe" },
            { STATUS_PROCEED, "Przetworzone" },
            { STATUS_ERROR, "Błędne" }
        };

        /// <summary>
        /// Starts empty so parameter calls work on a row that was never loaded. LoadRelations
        /// replaces it with the decoded map.
        /// </summary>
        public Dictionary<string, string> DecodedParameters = new Dictionary<string, string>();

        public Queue(IxreVia.Database.Models.Table table) : base(table)
        {

        }

        public override void LoadRelations()
        {
            base.LoadRelations();
            this.DecodedParameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(this.Parameters);
        }

        public static string GetActionName(string action)
        {
            if (!ActionNames.ContainsKey(action))
            {
                return action;
            }
            return ActionNames[action];
        }

        public static string GetStatusName(string status)
        {
            if (!StatusNames.ContainsKey(status))
            {
                return status;
            }
            return StatusNames[status];
        }

        public override void PreUpdate()
        {
            // Serialising here makes the stored Parameters text match the map at update time, and
            // it overwrites any direct assignment to Parameters.
            this.Parameters = JsonConvert.SerializeObject(this.DecodedParameters);
            base.PreUpdate();
        }

        public string GetParameterValue(string name, string defaultValue = "")
        {
            if (!this.DecodedParameters.ContainsKey(name))
            {
                return defaultValue;
            }

            return this.DecodedParameters[name];
        }

        public void SetParameterValue(string name, string value = "")
        {
            // Overwrites an existing value or adds a new key; the change reaches the Parameters
            // column only through PreUpdate.
            this.DecodedParameters[name] = value;
        }
    }
}
