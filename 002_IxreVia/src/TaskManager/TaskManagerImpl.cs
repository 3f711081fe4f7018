/*
 * Runs registered executors one at a time on a single background thread fed by a queue. Run drops
 * a request whose hash equals one already queued or running and otherwise enqueues it. The runner
 * dequeues, calls the executor for the id, records status and timing, then frees the hash and
 * archives the execution. Start must precede Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IxreVia.TaskManager
{
    public class TaskManagerImpl
    {
        /// <summary>
        /// Executors receive the manager, which lets them call Run to queue follow-up tasks.
        /// </summary>
        public delegate void TaskExecutor(TaskExecution execution, TaskManagerImpl taskManager);

        private Thread Runner;
        private Dictionary<int, TaskExecutor> Executors = new Dictionary<int, TaskExecutor>();
        private Dictionary<int, string> TaskNames = new Dictionary<int, string>();
        public List<TaskExecution> Archive = new List<TaskExecution>();
        private ConcurrentQueue<TaskExecution> Queue = new ConcurrentQueue<TaskExecution>();
        /// <summary>
        /// Maps each queued job's hash to its execution. It is filled on the caller's thread and
        /// emptied on the runner thread, so both take its lock.
        /// </summary>
        public Dictionary<string, TaskExecution> QueueHash = new Dictionary<string, TaskExecution>();
        private bool RequireStop = true;

        public TaskManagerImpl()
        {
        }

        public void RegisterExecutor(int id, string name, TaskExecutor executor)
        {
            Executors.Add(id, executor);
            TaskNames.Add(id, name);
        }

        /// <summary>
        /// Falls back to the id as text for unregistered ids, e.g. 7 gives "7".
        /// </summary>
        public string GetTaskName(int id)
        {
            if (!TaskNames.ContainsKey(id))
            {
                return id.ToString();
            }
            return TaskNames[id];
        }

        public TaskExecution Run(int id)
        {
            return Run(id, new Dictionary<string, string>(), TaskExecution.PriorityEnum.NORMAL);
        }

        public TaskExecution Run(int id, Dictionary<string, string> parameters)
        {
            return Run(id, parameters, TaskExecution.PriorityEnum.NORMAL);
        }

        public TaskExecution Run(int id, Dictionary<string, string> parameters, TaskExecution.PriorityEnum priority)
        {
            TaskExecution taskExecution = new TaskExecutionBuilder().Id(id).Parameters(parameters).Priority(priority).Build();
            string hash = taskExecution.GetHash();
            lock (QueueHash)
            {
                if (!QueueHash.ContainsKey(hash))
                {
                    taskExecution.QueuedAt = DateTime.Now;
                    // The hash is added before Enqueue, so it is present when the runner removes
                    // it.
                    QueueHash.Add(hash, taskExecution);
                    Queue.Enqueue(taskExecution);
                }
                // For a duplicate, the new execution is discarded and the caller gets the one
                // already pending.
                return QueueHash[hash];
            }
        }

        public void Start()
        {
            RequireStop = false;
            Runner = new Thread(new ParameterizedThreadStart(ThreadProc));
            Runner.Start(this);
        }

        public void Stop()
        {
            RequireStop = true;
            // The flag is checked only between loop passes, so Join waits for the current task or
            // up to one sleep.
            Runner.Join();
            Runner = null;
        }

        private bool DoNextTask()
        {
            TaskExecution outTask;
            if (Queue.TryDequeue(out outTask))
            {
                try
                {
                    DateTime timestart = DateTime.Now;
                    // SUCCESS is set first and replaced by ERROR if the executor throws; an
                    // unregistered id throws KeyNotFoundException into the same catch.
                    // ExecutionTime is set only on success.
                    outTask.Status = TaskExecution.StatusEnum.SUCCESS;
                    Executors[outTask.Id](outTask, this);
                    outTask.ExecutedAt = DateTime.Now;
                    outTask.ExecutionTime = outTask.ExecutedAt.Subtract(timestart);
                }
                catch (Exception e)
                {
                    outTask.Status = TaskExecution.StatusEnum.ERROR;
                    outTask.Message = e.Message;
                    outTask.ExecutedAt = DateTime.Now;
                }
                finally
                {
                    lock (QueueHash)
                    {
                        // Freeing the hash after execution, not at dequeue, keeps duplicates
                        // merged while the task runs.
                        QueueHash.Remove(outTask.GetHash());
                    }
                    // The oldest entry is dropped only above 1000, so the archive tops out at
                    // 1001.
                    if (Archive.Count > 1000)
                    {
                        Archive.RemoveAt(0);
                    }
                    Archive.Add(outTask);
                }
                return true;
            }
            return false;
        }

        private static void ThreadProc(object obj)
        {
            TaskManagerImpl taskManager = (TaskManagerImpl)obj;
            while (!taskManager.RequireStop)
            {
                if (!taskManager.DoNextTask())
                {
                    // Sleeps only when the queue was empty; after a task the queue is checked
                    // again at once.
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
