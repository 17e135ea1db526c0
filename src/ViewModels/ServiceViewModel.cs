/*
 * Backs the paged service list. LoadServices starts over at a given page, and LoadServicesMore
 * appends the next one; both go through LoadServicesApi. That method fetches a page, maps each
 * Service to a ServiceItemModel and re-sorts the whole collection. Map overlays the live
 * VpnConnection session, so the connected row shows the session's address. CurrentPage, PageSize
 * and TotalPages carry state from a first load to later "more" loads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Eonevpn.Core.API;
using Eonevpn.Core.API.ApiModels;
using Eonevpn.Core.Services;
using Eonevpn.Core.Utils;
using Cynerio.App.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Cynerio.App.ViewModels
{
    public class ServiceViewModel : ObservableObject, IDisposable
    {
        private readonly ServiceClient _serviceClient;

        private bool _disposed = false;

        public ICommand RefreshCommand { get; }

        private bool _isLoading;
        public bool IsLoading
        { 
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _isMoreLoading;
        public bool IsMoreLoading
        {
            get => _isMoreLoading;
            set => SetProperty(ref _isMoreLoading, value);
        }

        private int _totalElements;
        public int TotalElements
        {
            get => _totalElements;
            set => SetProperty(ref _totalElements, value);
        }

        private int _currentPage;
        public int CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        private int _pageSize;
        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        private int _totalPages;
        public int TotalPages
        {
            get => _totalPages;
            set => SetProperty(ref _totalPages, value);
        }

        private bool _isException;
        public bool IsException
        {
            get => _isException;
            set => SetProperty(ref _isException, value);
        }

        public ObservableCollection<ServiceItemModel> Services { get; } = new();

        public ServiceViewModel()
        {
            _serviceClient = new ServiceClient();

            // Refresh always restarts at page 1 with 20 items.
            RefreshCommand = new RelayCommand(async _ => await LoadServices(1, 20));
        }

        public async Task LoadServices(int page, int size)
        {
            IsLoading = true;
            CurrentPage = page;
            PageSize = size;
            // Cleared before the fetch, so a failed load leaves the list empty with IsException
            // set.
            Services.Clear();

            await LoadServicesApi(page, size);
            IsLoading = false;
        }

        public async Task LoadServicesMore()
        {
            // Example: TotalPages 3 and CurrentPage 3 gives 3 < 4, so nothing is loaded; there is
            // no check against a load already in progress.
            if (TotalPages < CurrentPage + 1) return;

            IsMoreLoading = true;
            CurrentPage++;

            await LoadServicesApi(CurrentPage, PageSize);
            // The counter is rolled back on failure so the next call retries the same page.
            if (IsException) CurrentPage--;
            IsMoreLoading = false;
        }

        private async Task LoadServicesApi(int page, int size)
        {
            try
            {
                var res = await _serviceClient.FetchServices(page, size, "", true);
                IsException = false;
                // A null response gives zero totals.
                TotalElements = res?.Pagination.TotalElements ?? 0;
                TotalPages = res?.Pagination.TotalPages ?? 0;
                foreach (var service in res?.Data)
                {
                    // API에서 받은 서비스 데이터를 ServiceItemModel에 매핑.
                    Services.Add(Map(service));
                }
                
                // The whole collection is re-sorted after every page, so appended rows can move
                // ahead of rows loaded earlier.
                SortServicesByPriority();
            }
            catch (Exception ex)
            {
                IsException = true;
                LogManager.Instance.Log($"Error loading services: {ex.Message}");
            }
        }

        /// <summary>
        /// Static, so it touches no view-model state. Unlike the detail page, it shows "정기 결제" in
        /// RemainTimes instead of in EndDate, and the date is always formatted.
        /// </summary>
        private static ServiceItemModel Map(Service s)
        {
            bool isExpired = DateUtils.IsExpired(s.EndDate);
            var item = new ServiceItemModel
            {
                IsConnected = ConvertUtils.IsConnection(s.ConnectType),
                SubId = s.SubId,
                // 기본값 할당
                PubIp = "-",
                IsUsed = s.SrvType != null
            };

            if (isExpired)
            {
                item.IsUsed = false;
                item.SrvType = ConvertUtils.ToServiceType("");
                item.RemainTimes = "-";
                item.EndDate = "-";
            }
            else
            {
                item.SrvType = ConvertUtils.ToServiceType(s.SrvType);
                item.PayType = ConvertUtils.ToPayType(s.PayType);

                item.PubIp = s.PubIp ?? "-";

                item.RemainTimes = item.PayType.Equals("일반 결제")
                    ? DateUtils.GetRemainTime(s.EndDate, false)
                    : "정기 결제";
                item.EndDate = DateUtils.ToFormat(s.EndDate, "yyyy-MM-dd");

                // --- VPN 연결 상태 보정 로직 ---
                // 1. 현재 VpnConnection에 연결된 상태(IsConnected == true)이고
                // 2. 현재 VPN 세션의 SubId가 List 아이템의 SubId와 일치하는 경우에만
                if (VpnConnection.Instance.IsConnected && s.SubId.Equals(VpnConnection.Instance.Session?.SubId))
                {
                    item.IsConnected = true;
                    item.PubIp = VpnConnection.Instance.Session?.AccessInfo?.Pip ?? "-";
                }
                else
                {
                    // 3. 그 외에는 연결 안 된 것으로 처리
                    item.IsConnected = false;
                    // A disconnected "통신사 유동 VPN" item hides its address; other types keep the
                    // server's PubIp.
                    if (item.SrvType.Equals("통신사 유동 VPN"))
                    {
                        item.PubIp = "-";
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// 기존 서비스 리스트의 정렬 순서를 갱신
        /// </summary>
        public void SortServicesByPriority()
        {
            // OrderBy is stable, so ties keep their fetch order; e.g. used and connected first,
            // then used but idle, then unused.
            var sortedList = Services
                .OrderByDescending(s => s.IsUsed) // 사용 중인 것(true)이 먼저
                .ThenByDescending(s => s.IsConnected) // 연결 중인 것(true)이 먼저 (true=1, false=0)
                .ToList();

            // The collection is rebuilt in place, raising one reset and one add per item, so
            // bindings to Services stay attached.
            Services.Clear();
            foreach (var item in sortedList)
            {
                Services.Add(item);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Services.Clear();
            _serviceClient?.Dispose();
        }
    }
}
