using System;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Core
{
    class Rollback
    {
        public void Add(string targetPath, string rollbackPath, bool isDelta) { throw new NotImplementedException(); }
        public void AddRegistryValue(RegistryKey key, string valueName) { throw new NotImplementedException(); }
        public void AddRegistrySubKey(RegistryKey key, string subKey) { throw new NotImplementedException(); }
        public void ClearTmpRec() { throw new NotImplementedException(); }
        public bool IsRollbackStatus() { throw new NotImplementedException(); }
        public bool DoRollback(bool all) { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
    }
}
