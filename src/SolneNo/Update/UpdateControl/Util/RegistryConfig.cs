using System;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Util
{
    internal class RegistryConfig
    {
        //=============================//
        //  상태값 정의
        //=============================//
        //Update.dll이 참조하는 레지스트리
        //오피스 설치경로중 하나
        private const String HKLM_UPDATE_REGPATH = @"SOFTWARE\TALRETEC\Shared\TalretecUpdate";
        private const String HKLM_UPDATE_REGPATH_6432NODE = @"SOFTWARE\Wow6432Node\TALRETEC\Shared\TalretecUpdate";
        private const String HKLM_REGPATH = @"SOFTWARE\TALRETEC";
        private const String HKLM_REGPATH_6432NODE = @"SOFTWARE\Wow6432Node\TALRETEC";

        private static String m_HKLM_UpdateRegPath = "";
        private static String m_HKLM_RegPath = "";

        //=============================//
        //  상태 정의
        //=============================//
        //레지스트리 타입 정의
        public enum RootType
        {
            ClassesRoot = 0,
            CurrentUser,
            LocalMachine,
            Users,
            CurrentConfig,
        }

        //=============================//
        //  함수 정의
        //=============================//
        #region 공용 레지스트리
        //---------------------------------------------
        ///		<summary>
        ///		HKLM에서 Update.dll에서 쓰는 경로의 서브키를 연다.
        /// </summary>
        ///	<param name="String">
        ///		인자는 subkey로 read전용으로 열기 때문에 상위 3개의 레벨밖에 열지 못함.
        ///		예를 들어 HKLM\Software\Talretec\Shared\ExecutionOption100의 경우 Software\Talretec\Shared까지만 입력가능
        /// </param>
        //---------------------------------------------
        public static Boolean OpenUpdateHKLM(ref RegistryKey registry)
        {
            return OpenUpdateHKLM(ref registry, "");
        }
        public static Boolean OpenUpdateHKLM(ref RegistryKey registry, String subkey)
        {
            //Update.dll가 참조하는 레지스트리 경로을 조사하여 이후를 처리할 경로를 정하여 준다.
            //예를 들어 3.2버전에서는 올바른 경로를 사용하고 넘어오는 subKey도 제대로 있지만
            //2.0이나 2.1버전에서는 Local machine부터 경로가 다르므로 잘못된 경로를 perfix이후에 붙이는 형식이기 때문에 이를 보정해준다.
            CheckRegPath();
            //엉뚱한 경로가 들어오지 않는 이상 subkey가 빈 스트링일 수 없으므로 조사할 필요없음
            String FallowingRegPath = "";
            if (0 < subkey.Length)
            {
                FallowingRegPath = "\\" + subkey;
            }
            if (registry != null)
            {
                registry.Close();
                registry = null;
            }

            //READ_ONLY가 아닌 READ로 일단 열어준다.
            registry = Registry.LocalMachine.OpenSubKey(m_HKLM_UpdateRegPath + FallowingRegPath, RegistryKeyPermissionCheck.ReadSubTree);
            if (registry == null)
            {
                return false;
            }
            return true;
        }

        public static Boolean OpenWriteUpdateHKLM(ref RegistryKey registry)
        {
            return OpenWriteUpdateHKLM(ref registry, "");
        }
        public static Boolean OpenWriteUpdateHKLM(ref RegistryKey registry, String subkey)
        {
            //Update.dll가 참조하는 레지스트리 경로을 조사하여 이후를 처리할 경로를 정하여 준다.
            //예를 들어 3.2버전에서는 올바른 경로를 사용하고 넘어오는 subKey도 제대로 있지만
            //2.0이나 2.1버전에서는 Local machine부터 경로가 다르므로 잘못된 경로를 perfix이후
            //에 붙이는 형식이기 때문에 이를 보정해준다.
            CheckRegPath();

            //엉뚱한 경로가 들어오지 않는 이상 subkey가 빈 스트링일 수 없으므로 조사할 필요없음
            String FallowingRegPath = "";
            if (0 < subkey.Length)
            {
                FallowingRegPath = "\\" + subkey;
            }
            if (registry != null)
            {
                registry.Close();
                registry = null;
            }

            //admin인 경우만 쓰기모드로 연다.
            UpdateMain updata = new UpdateMain();
            if (updata.IsAdmin())
            {
                registry = Registry.LocalMachine.OpenSubKey(m_HKLM_UpdateRegPath + FallowingRegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            if (registry == null)
            {
                return false;
            }
            return true;
        }

        public static void CreateUpdateHKLM(ref RegistryKey registry, String subkey)
        {
            CheckRegPath();

            String FallowingRegPath = "";
            if (0 < subkey.Length)
            {
                FallowingRegPath = "\\" + subkey;
            }
            if (registry != null)
            {
                registry.Close();
                registry = null;
            }

            //없으면 만들어 준다.
            registry = Registry.LocalMachine.CreateSubKey(m_HKLM_UpdateRegPath + FallowingRegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            return;
        }

        public static bool OpenTalretec(ref RegistryKey registry, RootType root)
        {
            CheckRegPath();
            if (registry != null)
            {
                registry.Close();
                registry = null;
            }

            RegistryKey tempkey;
            switch (root)
            {
                case (RootType.ClassesRoot):
                    tempkey = Registry.ClassesRoot;
                    break;
                case (RootType.CurrentUser):
                    tempkey = Registry.CurrentUser;
                    break;
                case (RootType.LocalMachine):
                    tempkey = Registry.LocalMachine;
                    break;
                case (RootType.Users):
                    tempkey = Registry.Users;
                    break;
                case (RootType.CurrentConfig):
                    tempkey = Registry.CurrentConfig;
                    break;
                default:
                    tempkey = null;
                    break;
            }

            if (tempkey == null)
            {
                return false;
            }

            registry = tempkey.OpenSubKey(RegistryConfig.m_HKLM_RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (registry == null)
            {
                return false;
            }
            return true;
        }
        #endregion
        //Update.dll이 참조하는 레지스트리의 경로를 조사한다.
        //이 쿼리는 버젼이 달라질 경우만 달라지며 그렇지 않을 경우 쿼리하지 않는다.
        private static void CheckRegPath()
        {
            if (m_HKLM_UpdateRegPath.Length == 0)
            {
                RegistryKey HKLM_IsExist = Registry.LocalMachine.OpenSubKey(HKLM_UPDATE_REGPATH);
                if (HKLM_IsExist != null)
                {
                    m_HKLM_UpdateRegPath = HKLM_UPDATE_REGPATH;
                    m_HKLM_RegPath = HKLM_REGPATH;
                    HKLM_IsExist.Close();
                    return;
                }

                HKLM_IsExist = Registry.LocalMachine.OpenSubKey(HKLM_UPDATE_REGPATH_6432NODE);
                if (HKLM_IsExist != null)
                {
                    m_HKLM_UpdateRegPath = HKLM_UPDATE_REGPATH_6432NODE;
                    m_HKLM_RegPath = HKLM_REGPATH_6432NODE;
                    HKLM_IsExist.Close();
                    return;
                }


                //발견하지 못하면 가장 높은 버젼의 경로를 디폴트로 지정해 놓는다.
                m_HKLM_UpdateRegPath = HKLM_UPDATE_REGPATH;
                m_HKLM_RegPath = HKLM_REGPATH;
            }
        }

    }
}
