/*
 * Tests RecentFileCollection by feeding it DocItems built with the full constructor, each paired
 * with a Changed watcher event for the matching .lnk name. The tests check grouping by day and
 * month with the newest first, keyword search, and when OnUpdate fires. They also check that an
 * item whose file could not be read is left out, while one without an original path is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolneNo.Tests.Recent
{
    public class RecentFileCollectionTests
    {
        // DocItem(path) 는 Mono 에서 File.GetAccessControl 에서 멈추므로 전체 생성자로 만든다.
        static DocItem Doc(string name, DateTime modified)
        {
            // Both time arguments get the same modified value, so the test controls which day each
            // item falls under.
            return new DocItem(name, @"C:\Recent\" + name + ".lnk", @"C:\Docs\" + name, "user", Path.GetExtension(name), modified, modified);
        }

        static FileSystemEventArgs Changed(string name)
        {
            return new FileSystemEventArgs(WatcherChangeTypes.Changed, @"C:\Recent", name + ".lnk");
        }

        [Fact]
        public void Queries_GiveDaysAndMonthsNewestFirst_AndKeywordIgnoresSpacesAndCase()
        {
            var recent = new RecentFileCollection();
            recent.Update(Doc("Report Q1.hwp", new DateTime(2024, 3, 5, 9, 0, 0)), Changed("Report Q1.hwp"));
            recent.Update(Doc("budget.cell", new DateTime(2024, 2, 28, 18, 0, 0)), Changed("budget.cell"));
            recent.Update(Doc("slides.show", new DateTime(2024, 3, 20, 8, 0, 0)), Changed("slides.show"));
            recent.Update(Doc("report q2.hwp", new DateTime(2024, 3, 5, 17, 0, 0)), Changed("report q2.hwp"));

            // Dates has one entry per distinct day, newest first, and the two 5 March items share
            // one entry.
            Assert.Equal(new[] { "2024-03-20", "2024-03-05", "2024-02-28" }, recent.Dates);
            // Within one day the newer time comes first: 17:00 before 09:00.
            Assert.Equal(new[] { "report q2.hwp", "Report Q1.hwp" }, recent.FilesByDate(new DateTime(2024, 3, 5)).Select(x => x.Name));
            // Matching is by month, not by day: 31 March returns every March item, and 1 April
            // returns none.
            Assert.Equal(new[] { "slides.show", "report q2.hwp", "Report Q1.hwp" }, recent.FilesByMonth(new DateTime(2024, 3, 31)).Select(x => x.Name));
            Assert.Empty(recent.FilesByMonth(new DateTime(2024, 4, 1)));
            // Once spaces and case are ignored, REPORTQ 1 matches Report Q1.hwp; report q2.hwp
            // does not match because its digit is 2.
            Assert.Equal(new[] { "Report Q1.hwp" }, recent.FilesByKeyword("REPORTQ 1").Select(x => x.Name));
        }

        [Fact]
        public void Update_RaisesOnUpdate_ForNewFileOrNewDay_NotForSameDayChange()
        {
            var recent = new RecentFileCollection();
            var raised = new List<DocItem>();
            recent.OnUpdate += (item, e) => raised.Add(item);

            DocItem first = Doc("plan.hwp", new DateTime(2024, 5, 1, 9, 0, 0));
            recent.Update(first, Changed("plan.hwp"));
            Assert.Equal(new[] { first }, raised);

            // 같은 문서가 같은 날 다시 바뀌면 항목만 바꾸고 알리지 않는다
            DocItem sameDay = Doc("plan.hwp", new DateTime(2024, 5, 1, 15, 0, 0));
            recent.Update(sameDay, Changed("plan.hwp"));
            // Files still holds a single plan.hwp entry, now the later item.
            Assert.Equal(new[] { sameDay }, recent.Files);
            Assert.Single(raised);

            // 다른 날에 바뀌면 알린다
            DocItem nextDay = Doc("plan.hwp", new DateTime(2024, 5, 2, 10, 0, 0));
            recent.Update(nextDay, Changed("plan.hwp"));
            Assert.Equal(new[] { nextDay }, recent.Files);
            Assert.Equal(new[] { first, nextDay }, raised);
        }

        [Fact]
        public void Update_SkipsUnreadItem_AndFindsDocsBesideItemWithoutOriginalPath()
        {
            var recent = new RecentFileCollection();

            // 사라진 파일은 읽은 것이 없으니 목록에 넣지 않는다
            recent.Update(new DocItem(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lnk")), Changed("gone.hwp"));
            // The DocItem was built from a path that does not exist, so it has nothing read and
            // Update adds nothing.
            Assert.Empty(recent.Files);

            // 원본 경로를 모르는 항목이 있어도 다른 문서를 찾고 넣는다
            DateTime day = new DateTime(2024, 6, 3, 9, 0, 0);
            // This item has a null original path and an empty extension; after the next Update,
            // Files holds both items, this one first.
            DocItem unknown = new DocItem("odd", @"C:\Recent\odd.lnk", null, "user", "", day, day);
            recent.Update(unknown, Changed("odd"));
            DocItem plan = Doc("plan.hwp", day);
            recent.Update(plan, Changed("plan.hwp"));
            Assert.Equal(new[] { unknown, plan }, recent.Files);
        }
    }
}
