/*
 * Holds a parent task key and an order number, both set by the constructor and writable
 * afterwards.
 */
namespace AM.Web.Services.Imaging
{
    public class GroupedTaskInfo
    {
        public string ParentTaskKey { get; set; }
        public int OrderNumber { get; set; }

        public GroupedTaskInfo(string parentTaskKey, int orderNumber)
        {
            ParentTaskKey = parentTaskKey;
            OrderNumber = orderNumber;
        }
    }
}
