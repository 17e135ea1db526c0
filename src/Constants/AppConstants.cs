namespace Cynerio.App.Constants
{
    public static class AppConstants
    {
        public static class InitSettings
        {
            // 시작할 때 프로그램 폴더에서 지우는 이전 업데이터의 잔여 파일.
            // 설정 파일(<BrandName>.dat)과 Logs 폴더는 넣지 않는다.
            public static readonly string[] DeleteFiles =
            {
                "Updater.exe.old",
                "Updater.exe.config.old"
            };
        }

        // 로그 태그 (nameof 로만 쓴다)
        public const string Elevate = "Elevate";
        public const string Args = "Args";

        public static class PopupMessages
        {
            public const string LogoutConfirm = "로그아웃 하시겠습니까?";
            public const string DuplicateKey = "연결 단축키와 해제 단축키가 같습니다.\n서로 다른 키를 선택해 주세요.";
            public const string SettingSaved = "설정이 저장되었습니다.";
            // {0}: 현재 연결된 서비스 아이디
            public const string DuplicateConnect = "현재 {0} 서비스에 연결되어 있습니다.\n연결을 해제하고 새로 연결하시겠습니까?";
            public const string ActiveConnect = "다른 곳에서 사용 중인 서비스입니다.\n연결하면 기존 연결이 끊어집니다. 연결하시겠습니까?";
            public const string NetworkError = "네트워크 연결이 원활하지 않습니다.\n잠시 후 다시 시도해 주세요.";
            public const string ConnectFailed = "VPN 연결에 실패했습니다.\n잠시 후 다시 시도해 주세요.";
            public const string ForceDisConnectFailed = "다른 곳에서 같은 서비스에 연결하여 연결이 해제되었습니다.";
        }
    }
}
