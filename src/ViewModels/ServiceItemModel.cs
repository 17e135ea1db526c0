/*
 * Holds one service row; only IsConnected raises PropertyChanged, so later writes to the other
 * properties don't refresh bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cynerio.App.ViewModels
{
    public class ServiceItemModel : ObservableObject
    {
        // 상세 페이지가 바꾸면 목록에도 반영된다.
        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            // SetProperty stores the value and notifies only when it differs from the current one.
            set => SetProperty(ref _isConnected, value);
        }

        public string SubId { get; set; }
        public string PubIp { get; set; }
        public bool IsUsed { get; set; }
        public string SrvType { get; set; }
        public string PayType { get; set; }
        public string RemainTimes { get; set; }
        public string EndDate { get; set; }
    }
}
