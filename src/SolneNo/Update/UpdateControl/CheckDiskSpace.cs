using System;
using System.IO;
using System.Collections;

using SolneNo.Update;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Filter.Delta;
using SolneNo.Update.UpdateControl.Util;
using SolneNo.Update.UpdateControl.Protocol;

namespace SolneNo.Update.UpdateControl
{
	/// <summary>
	/// 디스크의 용량이 충분한지 체크하기 위한 클래스 
	/// </summary>
	class CheckDiskSpace
	{
        class DriveInformation
        {
            private string m_drive;
            public long RequirementSize;

            public string DriveName
            {
                get
                {
                    return m_drive;
                }
            }

            // 생성자
            public DriveInformation(string drive)
            {
                // drive에 D:\ 를 전달할 경우 D를 D:로 수정하기 위한 조건문. (아래 비교시, 한글자 비교 때문)
                if (1 < drive.Length)
                {
                    // Only the first character is kept, so entries are keyed by drive letter
                    // alone.
                    drive = drive.Remove(1);
                }

                this.m_drive = drive;
            }

            /// <summary>
            /// 로컬 드라이브는 기본적으로 FixedDrive이고 데이터는 원격 서버 IP주소를 할당 받기 때문에 문자 길이가 길다.
            /// 파일 위치가 변경될 경우 재설정 요망
            /// </summary>
            public bool IsEqualDrive(string path)
            {
                // 공백 체크
                if (path == string.Empty)
                {
                    return false;
                }

                // path에 D:\ 를 전달할 경우 D를 D:로 수정하기 위한 조건문. (아래 비교시, 한글자 비교 때문)
                if (1 < path.Length)
                {
                    path = path.Remove(1);
                }

                // 대문자 소문자가 다를 수 있기 때문에 모두 소문자로 변환하여 비교한다.
                if (!(this.m_drive.ToLower() == path.ToLower()))
                {
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// One entry per drive letter. Requirements add up across every AddTarget call until IsOK
        /// is checked.
        /// </summary>
        private ArrayList m_disk = new ArrayList();

        /// <summary>
        /// With no targets added, the loop is skipped and the check passes.
        /// </summary>
        public bool IsOK()
        {
            foreach (DriveInformation disk in this.m_disk)
            {
                DriveInfo info = new System.IO.DriveInfo(disk.DriveName);
                if (info == null)
                {
                    return false;
                }

                // Free space equal to the requirement fails; it must be strictly larger.
                if (info.TotalFreeSpace <= disk.RequirementSize)
                {
                    return false;
                }
            }

            // 여유공간이 충분한 경우
            return true;
        }

        /// <summary>
        /// Objects that are not IPrdocutItemBase are ignored.
        /// </summary>
        public void AddTarget(object obj)
        {
            if (obj == null)
            {
                return;
            }

            IPrdocutItemBase item = obj as IPrdocutItemBase;
            if (item != null)
            {
                ResearchItem(item);
            }
        }

        /// <summary>
        /// 다운로드 폴더와 설치 폴더에 필요한 용량을 조사
        /// </summary>
        private void ResearchItem(IPrdocutItemBase item)
        {
            // 삭제 대상 항목인 경우는 조사대상이 아님.
            if (item.IsRemoveMark())
            {
                return;
            }


            long spareSize = 0; //여유공간
            // 다운로드용량
            DriveInformation download = GetDisk(SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath());
            // The temp drive gets the download size plus 1.5 times it. Example: a 100 MB download
            // reserves 250 MB here, and branches below add another 150 MB to this drive or to the
            // install drive.
            spareSize = (long)(item.GetDownloadSize() * 1.5);
            download.RequirementSize += item.GetDownloadSize() + spareSize;

            // 설치용량
            string install = item.GetInstalledPath();


            // 신규 설치의 경우나 기존에 설치된 것이 없는 경우

            // 신규 설치이면서 기존에 설치 되어 있지 않은 경우
            // 신규인경우 reg에 디렉토리 필드가 있떠라도 신규제품 경로로 설치하기 위해 경우 추가

            if (item.IsNewReleae() == true && item.IsInstalled() == false)
            {
                // 임시 폴더만 조사 대상
                download.RequirementSize += spareSize;
                return;
            }

            // 이전 제품도 있는 경우
            if (install != string.Empty)
            {
                // If the install path shares the temp drive's letter, GetDisk returns the same
                // entry, so that drive's total grows to 4x.
                DriveInformation remove = GetDisk(install);
                remove.RequirementSize += spareSize;
            }
            else
            {
                // 다운로드 임시 폴더 사용량만 계산
                download.RequirementSize += spareSize;
            }
        }

        /// <summary>
        /// Lookup ignores case and uses the first letter only. A miss adds a new entry, so the
        /// result is never null.
        /// </summary>
        private DriveInformation GetDisk(string path)
        {
            // 기존에 조사된 디스크인 경우
            foreach (DriveInformation disk in this.m_disk)
            {
                if (disk.IsEqualDrive(path) == true)
                {
                    return disk;
                }
            }

            // 기존에 조사되지 않은 디스크인 경우
            // AddList
            DriveInformation target = new DriveInformation(path);
            this.m_disk.Add(target);
            return target;
        }
    }
}
