using System.Configuration;
using System.IO;

namespace SolneNo
{
    /// <summary>
    /// Arrays with the same prefix are parallel: index i in every Essential array is the same app
    /// (6 entries), and likewise for Tools (9 entries). Add or remove entries in all of them
    /// together.
    /// </summary>
    internal static class Constants
    {
        // 레지스트리 경로
        internal static readonly string regInstallPath = @"SOFTWARE\TALRETEC\HOffice100";
        internal static readonly string regBrowserUserChoicePath = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        internal static readonly string regBrowserInstallPath = @"http\shell\open\command";
        internal static readonly string regWepublInstallPath = @"Applications\Wepubl.exe\shell\open\command";
        internal static readonly string regTalkafeInstallPath = @"Software\Talkafe";

        // 설치 경로 뒤에 붙는 옵션 정보 파일 (/Root/Common/OptionInfo/TFOffice)
        internal static readonly string OptionInfoPath = @"Config\OptionInfo.xml";

        // %APPDATA% 뒤에 붙는 업데이트 진행 표시 파일
        internal static readonly string UpdateCheckFilePath = Path.DirectorySeparatorChar + "SolneNo_Update.chk";

        // 앱 설치 파일을 받는 폴더 (끝에 구분자)
        internal static readonly string AppDownloadDir = Path.Combine(Path.GetTempPath(), "SolneNo", "Apps") + Path.DirectorySeparatorChar;

        // 앱 설치 파일을 내주는 서버 ("http://" 없이): SolneNo.exe.config 의 AppDownloadHost
        internal static readonly string AppDownloadHost = ConfigurationManager.AppSettings["AppDownloadHost"];

        internal static readonly string Netffice24Url = "https://www.netffice24.vendor.example/";

        // 오피스 앱: HomePage.xaml Tag 100~105 순서
        internal static readonly string[] EssentialAppsArray =
        {
            "Hwp", "HCell", "Hword", "HShow", "Hpdf", "Netffice24"
        };
        internal static readonly string[] EssentialAppsName =
        {
            "한글", "한셀", "한워드", "한쇼", "PDF", "Netffice24"
        };
        internal static readonly string[] EssentialAppsToolTip =
        {
            "문서를 쉽고 빠르게 작성하는 워드프로세서입니다.",
            "데이터를 계산하고 분석하는 스프레드시트입니다.",
            "DOCX 문서를 작성하고 편집하는 워드프로세서입니다.",
            "발표 자료를 만드는 프레젠테이션 프로그램입니다.",
            "PDF 문서를 보고 편집합니다.",
            "웹 브라우저에서 문서를 작성하고 공유하는 웹 오피스입니다."
        };
        internal static readonly string[] EssentialAppsPath =
        {
            "Hwp.exe", "HCell.exe", "HWord.exe", "HShow.exe", "Hpdf.exe", "Netffice24.exe"
        };
        internal static readonly string[] EssentialShortCutName =
        {
            "한글", "한셀", "한워드", "한쇼", "PDF", "Netffice24"
        };
        // "http://" 없이, null이면 다운로드 없음
        internal static readonly string[] EssentialAppsDownloadURL =
        {
            null, null, null, null, AppDownloadHost + "/apps/Hpdf_Setup.exe", null
        };
        // 아이콘이 있으면 아이콘, 없으면 PNG를 쓴다
        internal static readonly System.Drawing.Icon[] EssentialAppsImage =
        {
            null, null, null, null, null, Properties.Resources.Netffice24
        };
        /// <summary>
        /// The last entry is null because Netffice24 has an Icon above.
        /// </summary>
        internal static readonly System.Drawing.Bitmap[] EssentialAppsImagePng =
        {
            Properties.Resources.doc_info_hwp,
            Properties.Resources.doc_info_cell,
            Properties.Resources.doc_info_word,
            Properties.Resources.doc_info_show,
            Properties.Resources.doc_info_hwp, // PDF 그림 없음
            null
        };

        // 도구: HomePage.xaml Tag 200~208 순서
        internal static readonly string[] ToolsAppsArray =
        {
            "HConfig", "TalretecDic", "TalretecFinder", "TalretecPrivacy", "SmartInput",
            "CloudClipboard", "TalretecTT", "Talkafe", "Wepubl"
        };
        internal static readonly string[] ToolsAppsName =
        {
            "환경 설정", "사전", "파인더", "개인정보 보호", "스마트 입력",
            "클라우드 클립보드", "번역", "Talkafe", "Wepubl"
        };
        internal static readonly string[] ToolsAppsToolTip =
        {
            "오피스 프로그램의 환경을 설정합니다.",
            "여러 사전에서 낱말의 뜻을 찾습니다.",
            "컴퓨터에 있는 문서를 내용으로 찾습니다.",
            "문서에 들어 있는 개인정보를 찾아 보호합니다.",
            "자주 쓰는 말을 빠르게 입력합니다.",
            "여러 기기에서 복사한 내용을 함께 씁니다.",
            "문장을 다른 언어로 번역합니다.",
            "대화하고 파일을 주고받는 메신저입니다.",
            "전자책(EPUB)을 만들고 펴냅니다."
        };
        internal static readonly string[] ToolsAppsPath =
        {
            "HConfig.exe", "TalretecDic.exe", "TalretecFinder.exe", "TalretecPrivacy.exe", "SmartInput.exe",
            "CloudClipboard.exe", "TalretecTT.exe", "Talkafe.exe", "Wepubl.exe"
        };
        internal static readonly string[] ToolsShortCutName =
        {
            "환경 설정", "Talretec 사전", "Talretec 파인더", "Talretec 개인정보 보호", "스마트 입력",
            "클라우드 클립보드", "Talretec 번역", "Talkafe", "Wepubl"
        };
        /// <summary>
        /// The first two tools have no download. Indexes match ToolsAppsArray.
        /// </summary>
        internal static readonly string[] ToolsAppsDownloadURL =
        {
            null,
            null,
            AppDownloadHost + "/apps/TalretecFinder_Setup.exe",
            AppDownloadHost + "/apps/TalretecPrivacy_Setup.exe",
            AppDownloadHost + "/apps/SmartInput_Setup.exe",
            AppDownloadHost + "/apps/CloudClipboard_Setup.exe",
            AppDownloadHost + "/apps/TalretecTT_Setup.exe",
            AppDownloadHost + "/apps/Talkafe_Setup.exe",
            AppDownloadHost + "/apps/Wepubl_Setup.exe"
        };
        /// <summary>
        /// All null, so every tool uses its PNG.
        /// </summary>
        internal static readonly System.Drawing.Icon[] ToolsAppsImage =
        {
            null, null, null, null, null, null, null, null, null
        };
        // 도구 그림은 리소스에 없어 doc_info_hwp로 대신함
        internal static readonly System.Drawing.Bitmap[] ToolsAppsImagePng =
        {
            Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp,
            Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp,
            Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp, Properties.Resources.doc_info_hwp
        };
    }
}
