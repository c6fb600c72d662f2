/*
 * Enums grouped by the file or store they address; each member's name string is the key itself, so
 * renaming a member changes the key that is read or written.
 */
namespace SolneNo.Update.UpdateControl.Util
{
    // 설정 파일(INI/XML)과 레지스트리에서 쓰는 이름. ToString() 값이 그대로 키로 쓰입니다.
    static class _IniMain
    {
        public enum Section { UpdateInfoPath }
        public enum Key { Name, OldPackage, OldPackageCount }
    }

    static class _IniPackage
    {
        public enum Section { Main }
        /// <summary>
        /// UpdateMain appends a phase number to this name, as in Delta2.
        /// </summary>
        public enum Key { Delta }
        public enum Value { True, False, Always, New, Addition, Disable }
    }

    static class _IniProduct
    {
        public enum Value { True, String, DWord, QWord }
    }

    static class _RegistryPackage
    {
        public enum Key { Project, Delta }
    }

    static class _RegistryProduct
    {
        public enum Key { Path, FilePath, Project, Delta }
    }

    static class _RegistryProtocol
    {
        public enum Key { Path }
    }

    static class _RegistryUpdateMain
    {
        public enum Key { LastUpdate }
    }
}
