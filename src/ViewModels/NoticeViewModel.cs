/*
 * Loads paged notices from the notice client into an observable list for the view, mapping each
 * one to an item with a new flag and a formatted date. LoadNotices clears the list and fetches one
 * page. LoadNoticesMore appends the next page, using the page number and size stored by the
 * previous load. Paging totals and an exception flag are updated on each call, and a failed
 * load-more rolls the page counter back so it can be retried.
 */
using Eonevpn.Core.API;
using Eonevpn.Core.Utils;
using ModelNotice = Eonevpn.Core.API.ApiModels.Notice;	//별칭으로 구분

using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Eonevpn.Core.Services;
using System;
using Eonevpn.Core.UiActions;
using System.Windows;

namespace Cynerio.App.ViewModels
{
	public class NoticeViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
	{
		public ICommand RefreshCommand { get; }
		public ObservableCollection<NoticeItemModel> Notices { get; } = new ObservableCollection<NoticeItemModel>();
		public event EventHandler<UiSignal<ServiceEvents, object>> Ui;

		private bool _disposed;
		private readonly NoticeClient _noticeClient;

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

		private int _totalElements;
		public int TotalElements
		{
			get => _totalElements;
			set => SetProperty(ref _totalElements, value);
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

		private static NoticeItemModel Map(ModelNotice n)
		{
			// The registration date is reformatted to a dotted year.month.day pattern for display.
			return new NoticeItemModel
			{
				No = n.No,
				IsNew = DateUtils.IsNewContent(n.RegDate, 3),
				Title = n.Title,
				RegDate = DateUtils.ToFormat(n.RegDate, "yyyy.MM.dd")
			};
		}

		public NoticeViewModel()
		{
			_noticeClient = new NoticeClient();

			// Refresh always restarts at page 1 with 20 items per page.
			RefreshCommand = new RelayCommand(async _ => await LoadNotices(1, 20));
		}

		public async Task LoadNotices(int page, int size)
		{
			IsLoading = true;

			CurrentPage = page;
			PageSize = size;

			// Clearing before the fetch means a failed load leaves an empty list with IsException
			// set.
			Notices.Clear();
			await LoadNoticesApi(page, size);

			IsLoading = false;
		}

		/* 공지 API 더 불러오기 */
		public async Task LoadNoticesMore()
		{
			// Stops once the next page would exceed TotalPages. For example, with TotalPages 3 and
			// CurrentPage 3 nothing loads, and with TotalPages 0 after a failed first load no more
			// pages are requested.
			if (TotalPages < (CurrentPage + 1))
			{
				return;
			}

			IsMoreLoading = true;

			CurrentPage++;
			await LoadNoticesApi(CurrentPage, PageSize);
			// Rolling back keeps CurrentPage at the last page actually loaded, so the next call
			// retries the same page.
			if (IsException) CurrentPage--;

			IsMoreLoading = false;
		}

		/* 공지 목록 API 호출 */
		private async Task LoadNoticesApi(int page, int size)
		{
			try
			{
				var response = await _noticeClient.FetchNotices(page, size, true);

				IsException = false;

				// Totals are written before the items are added, and they fall back to 0 when
				// there is no response.
				TotalElements = response?.Pagination.TotalElements ?? 0;
				TotalPages = response?.Pagination.TotalPages ?? 0;

				foreach (var item in response?.Data)
				{
					Notices.Add(Map(item));
				}
			}
			catch (Exception ex)
			{
				IsException = true;

				LogManager.Instance.Log("Error loading services: " + ex.Message);
			}
		}

		public void Dispose()
		{
			if (_disposed) { return; }
			_disposed = true;

			this.Notices.Clear();

			_noticeClient?.Dispose();
		}
	}
}
