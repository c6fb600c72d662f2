/*
 * Holds the notice addresses used during an update: one front notice as a parsed absolute Uri and
 * three plain URL strings, handed out through the IUpdateInfo getters. The Uri overload of
 * SetFrontNotice and the three URL setters reject null, keep the earlier value and return false.
 */
using System;
using SolneNo.Update.UpdateControl.Util;

namespace SolneNo.Update.UpdateControl
{
    /// <summary>
    /// 업데이트에 사용되는 정보를 가지고 있는 클래스입니다.
    /// </summary>
    internal class UpdateInfo : IUpdateInfo
    {
        /// <summary>
        /// Null until a SetFrontNotice call succeeds; the string overload can also reset it to
        /// null.
        /// </summary>
        Uri m_frontNotice;
        string m_frontNoticeUrl;
        string m_selectNoticeUrl;
        string m_endNoticeUrl;

        /// <summary>
        /// The address first goes through CommonMethods.SelectFrontNoticeLanguage and is logged. If
        /// the result is not an absolute URI, Uri.TryCreate returns false and sets m_frontNotice to
        /// null, replacing any earlier front notice.
        /// </summary>
        internal bool SetFrontNotice(string uri)
        {
            uri = CommonMethods.SelectFrontNoticeLanguage(uri);
            UpdateLog.WriteLog(true, string.Format("DEBUG: FrontNotice URI == {0}", uri), UpdateServerResult.OK);
            return System.Uri.TryCreate(uri, UriKind.Absolute, out m_frontNotice);
        }

        internal bool SetFrontNotice(Uri uri)
        {
            if (uri != null)
            {
                m_frontNotice = uri;
                return true;
            }
            else
                return false;
        }

        internal bool SetFrontNoticeUrl(string url)
        {
            if (url != null)
            {
                m_frontNoticeUrl = url;
                return true;
            }
            else
                return false;
        }

        internal bool SetSelectNoticeUrl(string url)
        {
            if (url != null)
            {
                m_selectNoticeUrl = url;
                return true;
            }
            else
                return false;
        }

        internal bool SetEndNoticeUrl(string url)
        {
            if (url != null)
            {
                m_endNoticeUrl = url;
                return true;
            }
            else
                return false;
        }

        public virtual Uri GetFrontNotice()
        {
            return m_frontNotice;
        }

        public virtual String GetFrontNoticeUrl()
        {
            return m_frontNoticeUrl;
        }

        public virtual String GetSelectNoticeUrl()
        {
            return m_selectNoticeUrl;
        }

        public virtual String GetEndNoticeUrl()
        {
            return m_endNoticeUrl;
        }
    }
}
