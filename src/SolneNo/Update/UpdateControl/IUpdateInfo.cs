using System;

namespace SolneNo.Update.UpdateControl
{
    /// <summary>
    /// 업데이트 페이지에 보여줄 공지 정보입니다.
    /// </summary>
    public interface IUpdateInfo
    {
        /// <summary>
        /// The notice is exposed twice, as a Uri here and as a plain string by GetFrontNoticeUrl.
        /// </summary>
        Uri GetFrontNotice();
        String GetFrontNoticeUrl();
    }
}
