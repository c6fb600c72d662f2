namespace SolneNo.Update.UpdateControl.Core
{
    /// <summary>
    /// 업데이트 진행 단계
    /// </summary>
    enum DoUpdateStep
    {
        /// <summary>
        /// Idle is the enum's default (0) value.
        /// </summary>
        Idle,
        Download,
        Apply,
        Execute_Lock,
        Finalize,
        Done
    }
}
