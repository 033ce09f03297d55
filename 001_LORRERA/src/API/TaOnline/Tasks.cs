/*
 * Static Add, Remove and Update calls for visit tasks; Add takes ids and a quantity, the others a
 * TaskDetail whose Status and Reason may stay null.
 */
namespace LORRERA.API.TaOnline {
    public class Tasks {
        public static void Add(string visitId, string taskId, int quantity) {
        }

        public static void Remove(TaskDetail detail) {
        }

        public static void Update(TaskDetail detail) {
        }

        public class TaskDetail {
            public string UUID { get; set; }
            public int Quantity { get; set; }
            public int? Status { get; set; }
            public int? Reason { get; set; }
            public string ReasonText { get; set; }
        }
    }
}
