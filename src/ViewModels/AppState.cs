/*
 * Holds the app-wide session state (login flag, current user id and displayed page) as observable
 * properties, so bound views and listeners such as the control panel update when any of them
 * changes.
 */
using System.Windows.Controls;

namespace Cynerio.App.ViewModels
{
    public class AppState : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private bool _isLogin;
        public bool IsLogin
        {
            get => _isLogin;
            set => SetProperty(ref _isLogin, value);
        }

        private string _currentUserId;
        public string CurrentUserId
        {
            get => _currentUserId;
            set => SetProperty(ref _currentUserId, value);
        }

        private UserControl _currentPage;
        public UserControl CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

		/// <summary>
		/// Resets all three values, raising a change notification for each that actually differs.
		/// </summary>
		public void Dispose()
		{
			IsLogin = false;
			CurrentUserId = string.Empty;
			CurrentPage = null;
		}
	}
}
