/*
 * Plain data for one notice row, whose properties raise no change notifications.
 */
namespace Cynerio.App.ViewModels
{
    public class NoticeItemModel
    {
        public long No { get; set; }
        public bool IsNew { get; set; }
        public string Title { get; set; }
        public string RegDate { get; set; }
    }
}
