/*
 * Turns an UpdateServerResult into what the update page shows: the user-facing message text and
 * the set of buttons for the notice box. ErrorCodeToMessage also records a short code name as the
 * "ErrCode" value under the shared update registry key in HKLM, so each call to it has a side
 * effect as well as a return value. ErrorCodeToButtonType is a pure mapping. Callers need both
 * methods for one result, one for the text and one for the buttons. GetExitTimeout returns a fixed
 * constant.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

using Microsoft.Win32;

using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Util;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Filter;



namespace SolneNo.Update.UpdateControl
{
    /// <summary>
    /// Stateless static helpers; every member is static and no fields are kept between calls.
    /// </summary>
    class PageUtil
    {
        /// <summary>
        /// Returns the display text for a result and, if the shared update key exists, overwrites
        /// its "ErrCode" value with the code name picked in the switch. Most messages come from
        /// Properties.Resources, so the text follows the resource culture. The registry write
        /// happens on every call, including success results, where it writes an empty string.
        /// </summary>
        public static string ErrorCodeToMessage(UpdateServerResult result)
        {
            // The key is opened before the switch and may be null when the key is absent.
            // OpenSubKey with only a name opens it read-only, so the write below goes through
            // Registry.SetValue rather than through this handle.
            RegistryKey updateKey = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");
            // Stays empty for results that are not failures. Writing the empty string then clears
            // any earlier error code.
            string strRegValue = "";
            string retMsg = "";
            switch (result)
            {
                // This text is a literal, not a resource, so it is not localized.
                case UpdateServerResult.NO_Complete:
                    retMsg = "No Completed"; strRegValue = "NO_Complete"; break;
                // Gives a literal message and leaves the registry code empty.
                case UpdateServerResult.Not_Set:
                    retMsg = "Not set"; break;
                // Success_No_Update, OK_Delay and OK_SelfUpdate take resource text but set no
                // code, so ErrCode is cleared for these outcomes.
                case UpdateServerResult.Success_No_Update:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Message_NoUpdate; break;
                case UpdateServerResult.OK_Delay:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Message_Delay; break;
                case UpdateServerResult.OK_SelfUpdate:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Message_SelfUpdate; break;
                case UpdateServerResult.Error_Dissconnect_Network:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_DisconnectNetwork;
                    strRegValue = "Error_Dissconnect_Network";
                    break;
                // The four packet and server failures show the same "unknown update server" text.
                // Each still writes its own code name, so the registry can tell them apart.
                case UpdateServerResult.Error_Recevie_Packet:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_UnknownUpdateServer;
                    strRegValue = "Error_Recevie_Packet";
                    break;
                case UpdateServerResult.Error_Process_Packet00:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_UnknownUpdateServer;
                    strRegValue = "Error_Process_Packet00";
                    break;
                case UpdateServerResult.Error_Packet:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_UnknownUpdateServer;
                    strRegValue = "Error_Packet";
                    break;
                case UpdateServerResult.Error_Unknown_Update_Server:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_UnknownUpdateServer;
                    strRegValue = "Error_Unknown_Update_Server";
                    break;
                case UpdateServerResult.Error_Invalid_Download_Path:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_InvalidDownloadPath;
                    strRegValue = "Error_Invalid_Download_Path";
                    break;
                case UpdateServerResult.Error_Invalid_Local_Path:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_InvalidLocalPath;
                    strRegValue = "Error_Invalid_Local_Path";
                    break;
                case UpdateServerResult.Error_Invalid_Xml_Config:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_InvalidINIConfig;
                    strRegValue = "Error_Invalid_Xml_Config";
                    break;
                case UpdateServerResult.Error_Cannot_Download_File:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_CannotDownloadFile;
                    strRegValue = "Error_Cannot_Download_File";
                    break;
                case UpdateServerResult.Error_Cannot_Download_MainFile:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_CannotDownloadMainFile;
                    strRegValue = "Error_Cannot_Download_MainFile";
                    break;
                case UpdateServerResult.Error_No_Exit_Update_Target:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Message_NoExitUpdateTarget;
                    strRegValue = "Error_No_Exit_Update_Target";
                    break;
                // The NoAbort variant shows the same text and writes the same code as
                // Error_No_Exit_Update_Target. The two differ only in the buttons chosen by
                // ErrorCodeToButtonType.
                case UpdateServerResult.Error_No_Exit_Update_Target_NoAbort:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Message_NoExitUpdateTarget;
                    strRegValue = "Error_No_Exit_Update_Target";
                    break;

                case UpdateServerResult.Error_Cannot_Create_Update_Engnie:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_CannotCreateEngine;
                    strRegValue = "Error_Cannot_Create_Update_Engnie";
                    break;
                case UpdateServerResult.Error_No_Cabinet_File:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_NoCabinetFile;
                    strRegValue = "Error_No_Cabinet_File";
                    break;
                case UpdateServerResult.Error_No_Exist_Extern_Execute_File:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_NoExistExternExecuteFile;
                    strRegValue = "Error_No_Exist_Extern_Execute_File";
                    break;
                case UpdateServerResult.Error_TimerOver_Terminate_Extern_Execute_File:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_TimeOverTerminateExternExecuteFile;
                    strRegValue = "Error_TimerOver_Terminate_Extern_Execute_File";
                    break;
                case UpdateServerResult.Error_UserAbort:
                    retMsg = Properties.Resources.UpdatePage_Str_UpdateCancel;
                    strRegValue = "Error_UserAbort";
                    break;
                // This is a confirmation question, not an error, so the code is explicitly empty.
                case UpdateServerResult.UserAbortCheck:
                    retMsg = Properties.Resources.UpdatePage_Str_Question_UpdateCancel;
                    strRegValue = "";
                    break;
                case UpdateServerResult.Error_Cannot_Apply_Delta:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_ApplyDelta;
                    strRegValue = "Error_Cannot_Apply_Delta";
                    break;
                case UpdateServerResult.Error_Cannot_Apply_Cabinet:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_ApplyCabinet;
                    strRegValue = "Error_Cannot_Apply_Cabinet";
                    break;
                case UpdateServerResult.Error_Cannot_Extract_Cabinet:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_ExtractCabinet;
                    strRegValue = "Error_Cannot_Extract_Cabinet";
                    break;
                case UpdateServerResult.Error_Cannot_Apply_Copy:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_ApplyCopy;
                    strRegValue = "Error_Cannot_Apply_Copy";
                    break;
                case UpdateServerResult.Error_Not_Enough_Diskspace:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_NotEnoughDiskspace;
                    strRegValue = "Error_Not_Enough_Diskspace";
                    break;
                case UpdateServerResult.Error_Excute_IExplore:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_Excute_IExplore;
                    strRegValue = "Error_Excute_IExplore";
                    break;
                // Like the target case above, this shares its text and its registry code with
                // Error_Excute_IExplore and differs only in its buttons.
                case UpdateServerResult.Error_Excute_IExplore_NoAbort:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_Excute_IExplore;
                    strRegValue = "Error_Excute_IExplore";
                    break;
                // Both FTP failures show one message but record separate codes.
                case UpdateServerResult.Error_Fail_FTP_Host:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_Fail_Ftp_Init;
                    strRegValue = "Error_Fail_FTP_Host";
                    break;
                case UpdateServerResult.Error_Fail_FTP_Protocol_Initialize:
                    retMsg = Properties.Resources.UpdatePage_ResStr_Error_Fail_Ftp_Init;
                    strRegValue = "Error_Fail_FTP_Protocol_Initialize";
                    break;
                // Any value without a case, such as UpdateServerResult.OK, falls back to the enum
                // name as its message and leaves ErrCode empty.
                default:
                    retMsg = result.ToString(); break;

            }

            // Nothing is written and no key is created when the key is missing.
            // updateKey.ToString() yields the key's full path starting with the hive name, which
            // is the form Registry.SetValue expects.
            if(updateKey != null)
            {
                Registry.SetValue(updateKey.ToString(), "ErrCode", strRegValue, RegistryValueKind.String);
                updateKey.Close();
            }
            
            return retMsg;
        }

        /// <summary>
        /// Picks the notice-box buttons for a result; it has no side effects. Most failures get a
        /// single OK button. The two retryable failures get RetryCancel, and their _NoAbort
        /// variants get Retry alone, so the user cannot cancel. OK_SelfUpdate and UserAbortCheck
        /// ask for a decision and get OKCancel. NO_Complete, Not_Set and unlisted values get None.
        /// </summary>
        public static NoticeMsgBox.ButtonType ErrorCodeToButtonType(UpdateServerResult result)
        {
            // None is the starting value, so any path that skips the switch arms still returns
            // None.
            NoticeMsgBox.ButtonType ret = NoticeMsgBox.ButtonType.None;


            switch (result)
            {
                case UpdateServerResult.NO_Complete:
                    ret = NoticeMsgBox.ButtonType.None; break;
                case UpdateServerResult.Not_Set:
                    ret = NoticeMsgBox.ButtonType.None; break;
                case UpdateServerResult.Success_No_Update:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.OK_Delay:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                // OKCancel lets the user accept or decline the self-update described by the
                // matching message.
                case UpdateServerResult.OK_SelfUpdate:
                    ret = NoticeMsgBox.ButtonType.OKCancel; break;
                case UpdateServerResult.Error_Dissconnect_Network:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Recevie_Packet:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Process_Packet00:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Packet:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Unknown_Update_Server:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Invalid_Download_Path:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Invalid_Local_Path:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Invalid_Xml_Config:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Cannot_Download_File:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Cannot_Download_MainFile:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                // RetryCancel here, but only Retry for the _NoAbort variant just below, which has
                // the same message.
                case UpdateServerResult.Error_No_Exit_Update_Target:
                    ret = NoticeMsgBox.ButtonType.RetryCancel; break;
                case UpdateServerResult.Error_No_Exit_Update_Target_NoAbort:
                    ret = NoticeMsgBox.ButtonType.Retry; break;
                case UpdateServerResult.Error_Cannot_Create_Update_Engnie:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_No_Cabinet_File:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_No_Exist_Extern_Execute_File:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_TimerOver_Terminate_Extern_Execute_File:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_UserAbort:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                // Pairs with the question text from ErrorCodeToMessage, so OK and Cancel answer
                // that question.
                case UpdateServerResult.UserAbortCheck:
                    ret = NoticeMsgBox.ButtonType.OKCancel; break;
                case UpdateServerResult.Error_Cannot_Apply_Delta:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Cannot_Apply_Cabinet:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Cannot_Extract_Cabinet:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Cannot_Apply_Copy:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Not_Enough_Diskspace:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Excute_IExplore:
                    ret = NoticeMsgBox.ButtonType.RetryCancel; break;
                case UpdateServerResult.Error_Excute_IExplore_NoAbort:
                    ret = NoticeMsgBox.ButtonType.Retry; break;
                case UpdateServerResult.Error_Fail_FTP_Host:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                case UpdateServerResult.Error_Fail_FTP_Protocol_Initialize:
                    ret = NoticeMsgBox.ButtonType.OK; break;
                // UpdateServerResult.OK and any other value without a case land here, so no
                // buttons are shown.
                default:
                    ret = NoticeMsgBox.ButtonType.None; break;
            }

            return ret;
        }

        /// <summary>
        /// Always returns 5000. Nothing is read from configuration, so changing the timeout means
        /// changing this literal.
        /// </summary>
        public static int GetExitTimeout()
        {
            int timeout = 5000;
            return timeout;
        }
    }
}
