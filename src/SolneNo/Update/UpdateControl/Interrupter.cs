/*
 * A process-wide pause and abort switch. Hold resets a manual-reset event so WaitInterrupter
 * blocks until Continue sets it again. SetAbort releases waiters before raising the abort flag,
 * which turns Hold, Continue and waiting into no-ops until SetContinue clears it.
 */
using System.Threading;

namespace SolneNo.Update.UpdateControl
{
	class Interrupter
	{
		private static readonly int m_indexHold = 0;

		private bool m_abort = false;

		private ManualResetEvent[] m_interrutpEvent = new ManualResetEvent[1];

		private static Interrupter m_this = new Interrupter();

		private Interrupter()
		{
			// The event starts signaled, so waiting passes until Hold is called.
			m_interrutpEvent[m_indexHold] = new ManualResetEvent(true);
			m_interrutpEvent[m_indexHold].Set();
		}

		static public void Hold()
		{
			if (IsAbort() == false)
				m_this.m_interrutpEvent[m_indexHold].Reset();
		}

		static public void Continue()
		{
			if (IsAbort() == false)
				m_this.m_interrutpEvent[m_indexHold].Set();
		}

		static public void SetContinue()
		{
			m_this.m_abort = false;
		}

		static public void WaitInterrupter()
		{
			if (IsAbort() == false)
				WaitHandle.WaitAny(m_this.m_interrutpEvent);
		}

		static public void SetAbort()
		{
			Continue();
			m_this.m_abort = true;
		}

		static public bool IsAbort()
		{
			return m_this.m_abort;
		}

		static public bool IsRunConditoinOK()
		{
			if (UpdatePage.CurrentUpdateStep == UpdatePage.UpdateStepEnum.Abort)
				return false;

			return true;
		}

		static public bool IsAbortedRun_WithEvent()
		{
			if (UpdatePage.CurrentUpdateStep == UpdatePage.UpdateStepEnum.Abort)
			{
				//
				if (UpdatePage.IsAlreadyAbortCheck == false)
				{
					// The user is asked only once. OK confirms the abort; any other answer
					// restores the saved step and lets the run go on.
					if (UpdatePage.MsgDialog(UpdateServerResult.UserAbortCheck) == NoticeMsgBox.ButtonType.OK)
					{
						UpdateLog.WriteLog("[Abort]", "Abort");
						UpdatePage.IsAlreadyAbortCheck = true;
						return true;
					}
					else
						UpdatePage.CurrentUpdateStep = UpdatePage.UpdateStepSave;
				}
				else
					return true;
			}
			//
			return false;
		}
	}
}
