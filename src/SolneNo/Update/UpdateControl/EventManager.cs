/*
 * A single shared EventManager delivers update notifications to whatever subscribes to Notify, and
 * it tracks a step counter against a maximum to drive progress bars. Callers set the range with
 * SetMaxProgress, then advance the counter through SetCurrentProgress or RaiseNotifyProgress. Each
 * advance turns the counter into a fraction and writes it to UpdatePage, choosing the target by
 * CoreRunUpdate.m_State. Step and result notifications go through RaiseNotifyEvent, which delivers
 * them only while events are enabled and a handler is attached.
 */
using System;
using SolneNo.Update.UpdateControl.Core;

namespace SolneNo.Update.UpdateControl
{
	public class PageEventArgs
	{
		public PageEventArgs ()
		{
			Message		= String.Empty;
			Terminate	= false;
			NoReport	= false;
			UserEvent	= false;
			Result		= UpdateServerResult.Not_Set;
		}

		public enum States {None, Progress, Abort, Error, Rollback, NextPage, Complete, NoUpdate, Continue, UserCancel, Terminate, Download, SelfUpdate, OnlySelfUpdate, Delay, NoCompleteFileDownload, ProductAuth, LightSize}

		public States	State		{ get; set; }
		public string	Message		{ get; set; }
		public bool		Terminate	{ get; set; }
		public bool		NoReport	{ get; set; }
		public bool		UserEvent	{ get; set; }
		public UpdateServerResult Result { get; set; }
	}

	public class UpdateControlEventArgs
	{
		public UpdateControlEventArgs ()
		{
			UserEvent	= false;
		}

		public enum States {Prepare, Progress, Error, Step, Success, Abort, Terminate, DeltaFail, Download, SelfUpdate, OnlySelfUpdate}

		public States		State		{ get; set; }
		public UpdateServerResult Result { get; set; }
		public object		Value		{ get; set; }

		public string	Message		{ get; set; }
		public bool		UserEvent	{ get; set; }
	}

	internal class EventManager
	{
		/// <summary>
		/// Created eagerly. The private constructor keeps this the only instance, and every static
		/// member works on it.
		/// </summary>
		private static	EventManager m_this = new EventManager();

		
		public delegate void	Event_Notify(UpdateControlEventArgs e);
		
		public event Event_Notify Notify = null;

		public static EventManager GetInstance()
		{
			return m_this;
		}

		/// <summary>
		/// Restarts the counter at zero. Call it with a positive max before reporting progress,
		/// because RaiseNotifyProgress divides by this value.
		/// </summary>
		public static void SetMaxProgress(int max)
		{
			m_this.m_maxProgress = max;
			m_this.m_currentProgress = 0;
		}

		/// <summary>
		/// With raise, the counter is reset and then advanced by current, so it ends at current
		/// clamped to the max and UpdatePage is refreshed. Without raise, current is only stored,
		/// and the next report adds to it.
		/// </summary>
		public static void SetCurrentProgress(int current, bool raise)
		{
			if (raise)
			{
				m_this.m_currentProgress = 0;
				RaiseNotifyProgress(current);
			}
			else
			{
				m_this.m_currentProgress = current;
			}
		}

		public static void RaiseNotifyProgress()
		{
			RaiseNotifyProgress(1);
		}

		public static void RaiseNotifyProgress(int add)
		{
			UpdateControlEventArgs	arg = new UpdateControlEventArgs();

			m_this.m_currentProgress += add;

			// Example: max 10, counter 3, add 1 gives 4 and a fraction of 0.4. The clamp keeps the
			// fraction at or below 1.
			if (m_this.m_currentProgress > m_this.m_maxProgress)
			{
				m_this.m_currentProgress = m_this.m_maxProgress;
			}

			arg.Result	= UpdateServerResult.OK;
			arg.State	= UpdateControlEventArgs.States.Progress;
			arg.Value	= (double)m_this.m_currentProgress / (double)m_this.m_maxProgress;
            
            // Download fills its own bar from 0 to 100. Apply and Finalize share one bar: Apply
            // covers 0 to 80 and Finalize 80 to 100, so a fraction of 0.4 gives 40, 32 or 88.
            if (CoreRunUpdate.m_State == DoUpdateStep.Download)
            {
                UpdatePage.DownloadProgressValue = (double)arg.Value * (100);
            }
            else if (CoreRunUpdate.m_State == DoUpdateStep.Apply)
            {
                UpdatePage.ApplyProgressValue = (double)arg.Value * (80);
            }
            else if (CoreRunUpdate.m_State == DoUpdateStep.Finalize)
            {
                double max = 80;
                UpdatePage.ApplyProgressValue = max + (double)arg.Value * (20);
            }
            
		}

		public static void RaiseNotifyNextStep(DoUpdateStep step)
		{
			UpdateControlEventArgs	arg = new UpdateControlEventArgs();

			arg.Result	= UpdateServerResult.OK;
			arg.State	= UpdateControlEventArgs.States.Step;
			arg.Value	= step;

			m_this.RaiseNotifyEvent(arg);
		}

		public static void RaiseNotifyExecuteProcessId(int processId)
		{
			UpdateControlEventArgs	arg = new UpdateControlEventArgs();

			arg.Result	= UpdateServerResult.OK;
			arg.State	= UpdateControlEventArgs.States.Step;
			// Uses the same Step state as RaiseNotifyNextStep, so listeners tell the two apart by
			// whether Value holds an int or a DoUpdateStep.
			arg.Value	= processId;

			m_this.RaiseNotifyEvent(arg);
		}

		private bool m_enable = true;
        
        

		private EventManager()
		{
		}

		public void EnableEvent(bool enable)
		{
			m_enable = enable;
		}

		public bool IsEnableEvent()
		{
			return m_enable;	
		}

		/// <summary>
		/// Returns true only when the event was delivered. With no subscriber, or with events
		/// disabled, the argument is dropped and false is returned.
		/// </summary>
		public bool RaiseNotifyEvent(UpdateControlEventArgs e)
		{
			if ((Notify != null) && (m_enable == true))
			{
				Notify(e);
				return true;
			}

			return false;
		}

		public bool RaiseNotifyEvent(UpdateServerResult result, UpdateControlEventArgs.States state)
		{
			UpdateControlEventArgs	arg = new UpdateControlEventArgs();

			arg.Result	= result;
			arg.State	= state;
			return RaiseNotifyEvent(arg);
		}

		public bool RaiseNotifyEvent(UpdateServerResult result, UpdateControlEventArgs.States state, bool userEvent)
		{
			UpdateControlEventArgs	arg = new UpdateControlEventArgs();

			arg.Result	= result;
			arg.State	= state;
			arg.UserEvent = userEvent;
			return RaiseNotifyEvent(arg);
		}


		private int m_maxProgress;
		private int m_currentProgress;

	}
}
