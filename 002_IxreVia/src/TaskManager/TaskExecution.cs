/*
 * Describes one queued task run: a numeric task id with string parameters, plus status, message,
 * timing and priority fields. GetHash gives an identity that depends only on the id and the
 * parameters, not on status or timing.
 */
using Newtonsoft.Json;
using IxreVia.Utilities;
using System;
using System.Collections.Generic;

namespace IxreVia.TaskManager
{
    public class TaskExecution
    {
        public enum StatusEnum { 
            PENDING,
            SUCCESS,
            WARNING,
            ERROR
        };

        public enum PriorityEnum {
            LOW,
            NORMAL,
            HIGH
        };

        /// <summary>
        /// Numeric task ids, grouped in blocks of one hundred.
        /// </summary>
        public const int
            ID_ALLEGRO_FETCH_ITEMS = 101,
            ID_ALLEGRO_FETCH_PAYMENT_METHODS = 102,
            ID_ALLEGRO_FETCH_SHIPMENTS = 103,
            ID_ALLEGRO_FETCH_ORDERS = 104,
            ID_INVOICESYSTEM_GET_STOCKS = 201,
            ID_INVOICESYSTEM_UPDATE_ORDER = 202;

        public int Id;
        public Dictionary<string, string> Parameters;
        public StatusEnum Status;
        public string Message;
        public DateTime QueuedAt;
        public DateTime ExecutedAt;
        public TimeSpan ExecutionTime;
        public PriorityEnum Priority = PriorityEnum.NORMAL;

        public string GetHash()
        {
            // Only Id and Parameters are serialized to JSON before hashing, so two executions with
            // the same id and the same parameters, enumerated in the same key order, get the same
            // hash whatever their status, message or times.
            return Utils.md5(JsonConvert.SerializeObject(new { Id, Parameters }));
        }
    }
}
