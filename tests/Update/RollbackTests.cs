/*
 * Tests Rollback through the record it keeps. The first test records edited, replaced and new
 * files plus registry edits, and ends in a step left open after the last ClearTmpRec. A fresh
 * Rollback must then find and undo all of it. The second test shows DoRollback(false) undoing only
 * the entries its own instance added, with the record kept until Clear.
 */
using System.IO;
using Microsoft.Win32;
using SolneNo.Update.UpdateControl.Core;
using Xunit;

namespace SolneNo.Tests.Update
{
    public class RollbackTests
    {
        [Fact]
        public void CutOffUpdate_RestoredAfterRestart_FromRecordAlone()
        {
            string root = TestEnv.UseDownloadRoot();
            string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            string keep = Path.Combine(root, "rollback");
            string changed = Path.Combine(app, "changed.dll");
            string replaced = Path.Combine(app, "replaced.dll");
            string created = Path.Combine(app, "sub", "new.dll");
            File.WriteAllText(changed, "old changed");
            File.WriteAllText(replaced, "old replaced");
            // The test changes this key under CurrentUser and expects Rollback to restore it,
            // including DWord, QWord, MultiString and Binary values in a nested subkey.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SolneNoTest\Rollback");
            key.SetValue("Project", "R1");
            using (RegistryKey sub = key.CreateSubKey(@"Sub\Deep"))
            {
                sub.SetValue("Delta", 3, RegistryValueKind.DWord);
                sub.SetValue("Size", 5000000000L, RegistryValueKind.QWord);
                sub.SetValue("List", new[] { "a", "b" }, RegistryValueKind.MultiString);
                sub.SetValue("Data", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
            }

            Rollback rollback = new Rollback();
            rollback.Add(changed, Path.Combine(keep, "changed.dll"), true);
            // With true the original stays in place but its old content is still restored later;
            // with false, as the next Add shows, it is moved to the keep path.
            Assert.True(File.Exists(changed));          // 델타는 원본을 제자리에서 읽는다
            File.WriteAllText(changed, "patched");
            // ClearTmpRec is called between steps; the last Project change below comes after the
            // final call, so the record ends with an open step that must still be undone.
            rollback.ClearTmpRec();
            rollback.Add(replaced, Path.Combine(keep, "replaced.dll"), false);
            Assert.False(File.Exists(replaced));        // 교체할 원본은 옮겨 둔다
            File.WriteAllText(replaced, "new");
            rollback.ClearTmpRec();
            rollback.Add(replaced, Path.Combine(keep, "replaced.dll"), false);
            File.WriteAllText(replaced, "newer");       // 두 번째 교체에도 처음 원본이 남는다
            // created does not exist yet, so undoing this entry deletes the file.
            rollback.Add(created, Path.Combine(keep, "sub", "new.dll"), false);
            Directory.CreateDirectory(Path.GetDirectoryName(created));
            File.WriteAllText(created, "new");
            rollback.AddRegistryValue(key, "Project");
            key.SetValue("Project", "R2");
            // Added has no value and Made is not a subkey yet, so undoing these entries removes
            // them.
            rollback.AddRegistryValue(key, "Added");
            key.SetValue("Added", 1);
            // The whole Sub tree is recorded before it is deleted, and the checks below expect
            // every nested value back.
            rollback.AddRegistrySubKey(key, "Sub");
            key.DeleteSubKeyTree("Sub");
            rollback.AddRegistrySubKey(key, "Made");
            key.CreateSubKey("Made").Close();
            rollback.ClearTmpRec();
            rollback.AddRegistryValue(key, "Project");
            key.SetValue("Project", "R3");              // 끝나지 않은 작업(tmp)에서 끊김
            // Closing the key and building a new Rollback leaves only the saved record to work
            // from.
            key.Close();

            Rollback restarted = new Rollback();
            Assert.True(restarted.IsRollbackStatus());
            Assert.True(restarted.DoRollback(true));

            Assert.Equal("old changed", File.ReadAllText(changed));
            Assert.Equal("old replaced", File.ReadAllText(replaced));
            Assert.False(File.Exists(created));
            key = Registry.CurrentUser.OpenSubKey(@"Software\SolneNoTest\Rollback");
            Assert.Equal("R1", key.GetValue("Project"));
            Assert.Null(key.GetValue("Added"));
            Assert.Null(key.OpenSubKey("Made"));
            using (RegistryKey sub = key.OpenSubKey(@"Sub\Deep"))
            {
                Assert.Equal(3, sub.GetValue("Delta"));
                Assert.Equal(RegistryValueKind.QWord, sub.GetValueKind("Size"));
                // 5000000000 is beyond the 32-bit range, so this value only survives if it is
                // restored as a QWord.
                Assert.Equal(5000000000L, sub.GetValue("Size"));
                Assert.Equal(new[] { "a", "b" }, (string[])sub.GetValue("List"));
                Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])sub.GetValue("Data"));
            }
            // After a full rollback, another instance finds no record left.
            Assert.False(new Rollback().IsRollbackStatus());
            key.Close();
        }

        [Fact]
        public void RollbackOfOwnEntries_KeepsEarlierRecord_ClearRemovesIt()
        {
            string root = TestEnv.UseDownloadRoot();
            string first = Path.Combine(root, "first.dll");
            string second = Path.Combine(root, "second.dll");
            // A separate Rollback records first.dll; the next instance adds second.dll to the same
            // record.
            new Rollback().Add(first, Path.Combine(root, "rb", "first.dll"), false);
            File.WriteAllText(first, "new");

            Rollback rollback = new Rollback();
            rollback.Add(second, Path.Combine(root, "rb", "second.dll"), false);
            File.WriteAllText(second, "new");
            rollback.ClearTmpRec();

            // false undoes only this instance's entry: second.dll is removed, first.dll stays, and
            // IsRollbackStatus still sees the earlier entry.
            Assert.True(rollback.DoRollback(false));
            Assert.False(File.Exists(second));
            Assert.True(File.Exists(first));
            Assert.True(rollback.IsRollbackStatus());

            // Clear deletes the record without undoing anything, so first.dll is still there.
            rollback.Clear();
            Assert.False(new Rollback().IsRollbackStatus());
            Assert.True(File.Exists(first));
        }
    }
}
