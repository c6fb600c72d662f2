/*
 * Supplies default behaviour for update-server protocols as virtual methods that a subclass
 * overrides for the operations it supports. The defaults do no network work. Initialization and
 * downloads return Error_Fail_Protocol_Initialize, and status reports return
 * Error_Unknown_Update_Server. Existence checks return false, and the CDN and version queries
 * return OK without changing their ref arguments.
 */
using System;

namespace SolneNo.Update.UpdateControl.Protocol
{
    internal class ProtocolBase
    {
        // ----------- base method -------------------
        protected ProtocolBase()
        {
        }

        
        /// <summary>
        /// Forwards an empty product name to the overload below, so a subclass that overrides only
        /// that overload handles both calls.
        /// </summary>
        virtual public UpdateServerResult Initialize()
        {
            return Initialize("");
        }

        virtual public UpdateServerResult Initialize(String productName)
        {
                // The base cannot initialize anything, so a protocol that does not override this
                // fails at this point.
                return UpdateServerResult.Error_Fail_Protocol_Initialize;
        }

        /// <summary>
        /// 서버상의 filepath에 있는 파일을 localPath 에 다운 받는다.
        /// </summary>
        /// <param name="filepath">전체 filepath</param>
        /// <param name="localPath">전체 localpath</param>
        virtual public UpdateServerResult DownloadFile(String filepath, String localPath)
        {
            return UpdateServerResult.Error_Fail_Protocol_Initialize;
        }
        virtual public UpdateServerResult DeltaError_DownloadFile(String filepath, String localPath)
        {
            return UpdateServerResult.Error_Fail_Protocol_Initialize;
        }
        virtual public UpdateServerResult ReportNetfficeAuthStatus(String uniqueID, String serial, String netfficeID, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }
        virtual public UpdateServerResult ReportPatchStatus(String uniqueID, String curPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }
        virtual public UpdateServerResult ReportDownloadStatus(String uniqueID, String curPatch, String newPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }
        virtual public UpdateServerResult ReportUpdateStatus(String uniqueID, String curPatch, String newPatch, bool status, int time)
        {
            return UpdateServerResult.Error_Unknown_Update_Server;
        }

        /// <summary>
        /// 서버상의 filepath에 파일이 있는지 확인한다.
        /// </summary>
        /// <param name="filepath">전체 filepath</param>
        virtual public bool IsExist(String filepath)
        {
            return false;
        }

        /// <summary>
        /// length is set to 0 because an out parameter must be assigned before the method returns.
        /// </summary>
        virtual public bool IsExist(String filepath, out long length)
        {
            length = 0;
            return false;
        }

        virtual public void SetSubDirectory(String subDirectory)
        {
        }

        /// <summary>
        /// By default, connecting counts as a success.
        /// </summary>
        virtual public UpdateServerResult ConnectProtocol()
        {
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Returns OK while leaving cdnPath, encodingKey and delayTime exactly as the caller passed
        /// them.
        /// </summary>
        virtual public UpdateServerResult GetCDN(String productName, ref String cdnPath, ref String encodingKey, ref int delayTime)
        {
            return UpdateServerResult.OK;
        }
        virtual public void SetCDN(String cdnPath)
        {

        }

        /// <summary>
        /// By default this getter returns an empty key, and GetRegServerPath below returns an empty
        /// path.
        /// </summary>
        virtual public String GetKey()
        {
            return "";
        }
        virtual public void SetKey(String encodingKey)
        {
        }

        /// <summary>
        /// Same pattern as GetCDN: this returns OK and leaves the ref values unchanged, as does the
        /// next overload.
        /// </summary>
        virtual public UpdateServerResult GetServerProductVersion(String urlServer, String product, ref String project, ref String delta, ref int delayTime)
        {
            return UpdateServerResult.OK;
        }
        virtual public UpdateServerResult GetServerProductUrl_Key_Version(String urlServer, String product, ref String project, ref String delta, ref String encodingkey, ref String cdnpath, ref int delayTime)
        {
            return UpdateServerResult.OK;
        }
        virtual public String GetRegServerPath()
        {
            return "";
        }
    }
}
