/*
 * Tracks sessions in four lists by stage: starting, marked for destruction, running and cached for
 * reuse. Callers add a session to a list, then find it, with or without removing it, by session id
 * or by the handle of its main frame window. Each list is locked on itself, one at a time. Other
 * queries match sessions by host, client and appearance, or by system, client, language and user,
 * to count them or to decide whether one can be reused. OnShutdown tells every session in every
 * list to shut down and empties the lists; while it runs, adds and RemoveSession are ignored.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	internal class SessionLists
	{
		/// <summary>
		/// list containing sessions currently being started
		/// </summary>
		readonly List<WellavexSession> _startingSessions = new List<WellavexSession>();

		/// <summary>
		/// list containing sessions marked for destruction - these have been classified bad
		/// </summary>
		readonly List<WellavexSession> _sessionsToDestroy = new List<WellavexSession>();

		/// <summary>
		/// list containing sessions preexisting for quickly reuse
		/// </summary>
		readonly List<WellavexSession> _cachedSessions = new List<WellavexSession>();

		/// <summary>
		/// list containing all running sessions
		/// </summary>
		readonly List<WellavexSession> _runningSessions = new List<WellavexSession>();

		/// <summary>
		/// shutdown state - if true, calls to add new sessions will be ignored
		/// </summary>
		bool _shuttingDown = false;

		internal void AddStartingSession(WellavexSession session)
		{
			// If a session's OnShutdown called back into an add on the same thread, the reentrant
			// lock would let it change a list being enumerated; the flag makes such calls return
			// early.
			if (_shuttingDown)
				return;

			lock (_startingSessions)
			{
				_startingSessions.Add(session);
			}
			// The count is read after the lock is released and only goes to the log.
			Log.Debug("AddStartingSession: ", session, " - #starting sessions=", _startingSessions.Count);
		}

		internal void AddRunningSession(WellavexSession session)
		{
			if (_shuttingDown)
				return;

			lock (_runningSessions)
			{
				_runningSessions.Add(session);
			}
			Log.Debug("AddRunningSession: ", session, " - #running sessions=", _runningSessions.Count);
		}

		internal void AddCachedSession(CachedWellavexSession session)
		{
			if (_shuttingDown)
				return;

			lock (_cachedSessions)
			{
				_cachedSessions.Add(session);
			}
			Log.Debug("AddCachedSession: ", session, " - #cached sessions=", _cachedSessions.Count);
		}

		internal void AddSessionToDestroy(WellavexSession session)
		{
			if (_shuttingDown)
				return;

			lock (_sessionsToDestroy)
			{
				_sessionsToDestroy.Add(session);
			}
			Log.Debug("AddSessionToDestroy: ", session, " - #sessions to destroy= ", _sessionsToDestroy.Count);
		}

		internal WellavexSession FindStartingSession(String sessionId)
		{
			return FindAndRemoveSession(_startingSessions, sessionId, false);
		}

		internal WellavexSession FindAndRemoveStartingSession(String sessionId)
		{
			return FindAndRemoveSession(_startingSessions, sessionId, remove: true);
		}

		/// <summary>
		/// Returns the live list, not a copy, so a caller iterating it must lock it as this class
		/// does.
		/// </summary>
		internal List<WellavexSession> GetCachedSessions()
		{
			return _cachedSessions;
		}

		/// <summary>
		/// A non-zero handle is matched through the window tree; a zero handle takes the first
		/// starting session.
		/// </summary>
		internal WellavexSession FindAndRemoveStartingSession(IntPtr hwndMainFrame)
		{
			if (hwndMainFrame != IntPtr.Zero)
				return FindAndRemoveSession(_startingSessions, hwndMainFrame, remove: true);

			lock (_startingSessions)
			{
				if (_startingSessions.Count > 1)
					Log.Debug("WARNING: I might have picked the wrong session for failed WELLAVEX start");

				// Only index 0 is tried; an empty list gives null. With more than one starting
				// session the pick may be wrong, which is why a warning is logged first.
				WellavexSession session = _startingSessions.Count > 0 ? _startingSessions[0] : null;
				// Removal goes through the id overload, which locks the same list again; this is
				// allowed because the lock is reentrant on this thread.
				return session != null ? FindAndRemoveStartingSession(session.SessionId) : null;
			}
		}

		internal WellavexSession FindAndRemoveSessionToDestroy(IntPtr hwndMainFrame)
		{
			if (hwndMainFrame != IntPtr.Zero)
				return FindAndRemoveSession(_sessionsToDestroy, hwndMainFrame, remove: true);

			lock (_sessionsToDestroy)
			{
				if (_sessionsToDestroy.Count > 1)
					Log.Debug("WARNING: I might have picked the wrong session for failed WELLAVEX start");

				// Same rule as for starting sessions: only the first entry is tried, and an empty
				// list gives null.
				WellavexSession session = _sessionsToDestroy.Count > 0 ? _sessionsToDestroy[0] : null;
				return session != null ? FindAndRemoveSessionToDestroy(session.SessionId) : null;
			}
		}

		private WellavexSession FindAndRemoveSessionToDestroy(String sessionId)
		{
			return FindAndRemoveSession(_sessionsToDestroy, sessionId, remove: true);
		}

		private WellavexSession FindAndRemoveRunningSession(String sessionId)
		{
			return FindAndRemoveSession(_runningSessions, sessionId, remove: true);
		}

		internal WellavexSession FindRunningSession(String sessionId)
		{
			return FindAndRemoveSession(_runningSessions, sessionId, remove: false);
		}

		internal CachedWellavexSession FindAndRemoveCachedSession(String sessionId)
		{
			return FindAndRemoveSession(_cachedSessions, sessionId, remove: true) as CachedWellavexSession;
		}

		internal CachedWellavexSession FindCompatibleCachedSession(String host, String client)
		{
			// A null host or client gives null.
			if (_cachedSessions == null || host == null || client == null)
				return null;
			CachedWellavexSession retSession = null;
			lock (_cachedSessions)
			{
				// The loop does not stop at a match, so the last compatible session wins: with
				// compatible cached sessions A then B, B is returned.
				foreach (WellavexSession session in _cachedSessions)
				{
					if (SameHostAndClient(session, host, client))
					{
						if (SameAppearance(session as CachedWellavexSession))
							retSession = session as CachedWellavexSession;
					}
				}
			}
			return retSession;
		}

		/// <summary>
		/// Compares theme, font size, accessibility mode and animated focus with the current
		/// settings; the theme is compared with case-sensitive Equals.
		/// </summary>
		private static bool SameAppearance(WellavexSession session)
		{
			var curSettings = WellavexEnvironment.CurrentAccSettings();
			return session.AppearanceAccSettings.Theme.Equals(curSettings.Theme) &&
				   session.AppearanceAccSettings.FontSize == curSettings.FontSize &&
				   session.AppearanceAccSettings.IsAccMode == curSettings.IsAccMode &&
				   session.AppearanceAccSettings.IsAnimatedFocusOn == curSettings.IsAnimatedFocusOn;
		}

		internal int CountCompatibleSessions(String host, String client, bool skipStandaloneWellavex)
		{
			// Only running and cached sessions are counted; starting ones and those marked for
			// destruction are not.
			int result = CountCompatibleSessions(_runningSessions, host, client, skipStandaloneWellavex);
			result += CountCompatibleSessions(_cachedSessions, host, client, skipStandaloneWellavex);
			return result;
		}

		private static int CountCompatibleSessions(ICollection<WellavexSession> list, String host, String client, bool skipStandaloneWellavex)
		{
			if (list == null || host == null || client == null)
				return 0;
			int result = 0;
			lock (list)
			{
				foreach (WellavexSession session in list)
				{
					// With the flag set, sessions whose wrapper window handle is zero are skipped.
					if (skipStandaloneWellavex && session.WrapperWndHandle == IntPtr.Zero)
						continue;
					if (SameHostAndClient(session, host, client) &&
						SameAppearance(session))
					{
						result++;
					}
				}
			}
			return result;
		}

		private static bool SameHostAndClient(IWellaVexSession s1, String host, String client)
		{
			// The host is cut at its first dot, so "ab.cd" matches a session host "AB" in any
			// case; a dot at index 0 keeps the whole string. The client must match exactly.
			int l = host.IndexOf('.');
			if (l > 0)
			{
				host = host.Substring(0, l);
			}
			return s1.CurrentClient == client &&
				s1.CurrentHost.ToUpperInvariant() == host.ToUpperInvariant();
		}

		/// <summary>
		/// Looks in running, then starting, then to-destroy, then cached, and stops at the first
		/// list that holds the id; an unknown id changes nothing.
		/// </summary>
		internal void RemoveSession(String sessionId)
		{
			if (_shuttingDown)
				return;

			WellavexSession session = FindAndRemoveRunningSession(sessionId);
			if (session != null)
			{
				Log.Debug("Removed running session: ", session, " - #running sessions=", _runningSessions.Count);
			}
			if (session == null)
			{
				session = FindAndRemoveStartingSession(sessionId);
				if (session != null)
				{
					Log.Debug("Removed starting session: ", session, " - #starting sessions=", _startingSessions.Count);
				}
			}
			if (session == null)
			{
				session = FindAndRemoveSessionToDestroy(sessionId);
				if (session != null)
				{
					Log.Debug("Removed session marked as to-destroy: ", session, " - #sessions to destroy= ", _sessionsToDestroy.Count);
				}
			}
			if (session == null)
			{
				session = FindAndRemoveCachedSession(sessionId);
				if (session != null)
				{
					Log.Debug("Removed session marked as cached: ", session, " - #cached sessions= ", _cachedSessions.Count);
				}
			}
		}

		internal void DoShutdown(String reason)
		{
			OnShutdown(reason);
		}

		private static void LogVerbose(String title, ICollection<WellavexSession> list, bool bLogItems)
		{
			// Returns before any counting unless verbose tracing is on.
			if (LogInfrastructure.TraceLevel < TraceLevel.Verbose)
				return;
			Log.Verbose(title, list.Count);
			if (bLogItems)
			{
				int i = 0;
				foreach (WellavexSession session in list)
				{
					Log.Verbose("\t#", i, ": ", session);
					++i;
				}
			}
		}

		private void LogVerbose(bool bLogItems)
		{
			if (LogInfrastructure.TraceLevel < TraceLevel.Verbose)
				return;

			LogVerbose("#starting sessions  : ", _startingSessions, bLogItems);
			LogVerbose("#sessions to destroy: ", _sessionsToDestroy, bLogItems);
			LogVerbose("#running sessions   : ", _runningSessions, bLogItems);
			LogVerbose("#cached sessions   : ", _cachedSessions, bLogItems);
		}

		internal void OnShutdown(String reason)
		{
			using (new Footprint())
			{
				// The flag holds only for this call, and the lists accept new sessions again once
				// it is reset at the end.
				_shuttingDown = true;
				LogVerbose(bLogItems: true);
				// Running sessions are told first, then starting, to-destroy and cached ones, each
				// with its own id and the same reason.
				OnShutdownAllSessions(_runningSessions, reason);
				OnShutdownAllSessions(_startingSessions, reason);
				OnShutdownAllSessions(_sessionsToDestroy, reason);
				OnShutdownAllSessions(_cachedSessions, reason);
				LogVerbose(bLogItems: true);
				_shuttingDown = false;
			}
		}

		private static void OnShutdownAllSessions(List<WellavexSession> list, String reason)
		{
			if (list == null)
				return;
			lock (list)
			{
				foreach (WellavexSession session in list)
				{
					session.OnShutdown(session.SessionId, reason);
				}
				// Each list is cleared only after all its sessions have been told, under the same
				// lock.
				list.Clear();
			}
		}

		private static WellavexSession FindAndRemoveSession(ICollection<WellavexSession> list, String sessionId, bool remove)
		{
			if (list == null)
				return null;
			lock (list)
			{
				foreach (WellavexSession session in list)
				{
					// Ids are compared with ==, so the match is ordinal and case-sensitive; only
					// the first match is used.
					if (session.SessionId == sessionId)
					{
						if (remove)
						{
							// Removing during the foreach is harmless here because the method
							// returns before the enumerator moves on.
							list.Remove(session);
						}
						return session;
					}
				}
			}
			return null;
		}

		private static WellavexSession FindAndRemoveSession(ICollection<WellavexSession> list, IntPtr hwndMainFrame, bool remove)
		{
			if (list == null)
				return null;

			WellavexSession session = null;
			// If the main frame has a parent window, the session whose wrapper window contains it
			// is chosen; without a parent, the first session with no wrapper window is taken.
			IntPtr parentWindow = Native.GetParent(hwndMainFrame);
			bool bParentExists = (parentWindow != IntPtr.Zero);
			lock (list)
			{
				foreach (WellavexSession iteratedSession in list)
				{
					if (bParentExists)
					{
						if (!Native.IsChild(iteratedSession.WrapperWndHandle, hwndMainFrame))
							continue;
						session = iteratedSession;
						break;
					}
					
					// This is reached only when there is no parent window, so sessions that do
					// have a wrapper window are passed over.
					if (iteratedSession.WrapperWndHandle != IntPtr.Zero)
						continue;

					/* Take the first session that is not a wrapped session.
					 * If the list holds more than one session, print a debug message. */
					session = iteratedSession;
					// The warning depends on the list's total size, so it is logged even when the
					// other entries are wrapped sessions.
					if (list.Count > 1)
						Log.Debug("WARNING: I might have picked the wrong session for ex-place WELLAVEX window " + hwndMainFrame.ToString("X"));
					break;
				}
				if (session != null && remove)
				{
					list.Remove(session);
				}
			}

			return session;
		}

		internal List<WellavexSession> GetAllRunningSessions()
		{
			return _runningSessions;
		}

		/// <summary>
		/// Values in rfcDetails replace the given system, client, language and user where set. The
		/// first running session matching all four decides the result, and in the SNC case with no
		/// user it writes that session's user back through the ref parameter.
		/// </summary>
		internal bool IsReusePossible(string systemId, ref WellavexEnvironment.CreateSessionParameter sessionParameter)
		{
			using (Footprint footprint = new Footprint(null, "SystemId = ", systemId))
			{
				string client = sessionParameter.Client;
				string user = sessionParameter.User;
				string language = sessionParameter.Language;
				if (sessionParameter.rfcDetails != null)
				{
					if (sessionParameter.rfcDetails.SystemId.IsSet())
					{
						systemId = sessionParameter.rfcDetails.SystemId;
					}
					if (sessionParameter.rfcDetails.Client.IsSet())
					{
						client = sessionParameter.rfcDetails.Client;
					}
					if (sessionParameter.rfcDetails.Language.IsSet())
					{
						language = sessionParameter.rfcDetails.Language;
					}
					if (sessionParameter.rfcDetails.User.IsSet())
					{
						user = sessionParameter.rfcDetails.User;
					}
				}
				Log.Verbose("SystemId=" + systemId + "; Client=" + client + "; Language=" + language + "; User=" + user);
				lock (_runningSessions)
				{
					foreach (WellavexSession session in _runningSessions)
					{
						if (session == null)
						{
							Log.Verbose("Running session list contains an invalid session => skip");
							continue;
						}
						Log.Verbose("Check the following session: " + session.SessionId);
						if (session.CurrentSystemID != null && session.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentClient != null && session.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentLanguage != null && session.CurrentLanguage.Equals(language, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentUser != null && session.CurrentUser.IsEqualOnlyIfSet(user))
						{
							Log.Verbose("Found running session with almost the same parameters to reuse => " + session.SessionId);
							// If the SNC is activated, then the user provided can be empty
							if (sessionParameter.rfcDetails != null && sessionParameter.rfcDetails.IsSnc && !user.IsSet())
							{
								Log.Verbose("SNC is activated => it is possible to reuse connection with user " + session.CurrentUser);
								sessionParameter.User = session.CurrentUser;
							}
							footprint.SetResult(true);
							return true;
						}
					}
				}
				footprint.SetResult(false);
				return false;
			}
		}

		internal string GetUserForReusableSessions(string systemId, string client, string language)
		{
			using (Footprint footprint = new Footprint(null))
			{
				// Without a system id, client and language set, no user is returned.
				if (!systemId.IsSet() || !client.IsSet() || !language.IsSet())
				{
					return null;
				}
				Log.Verbose("SystemId=" + systemId + "; Client=" + client + "; Language=" + language);
				lock (_runningSessions)
				{
					foreach (WellavexSession session in _runningSessions)
					{
						if (session == null)
						{
							Log.Verbose("Running session list contains an invalid session => skip");
							continue;
						}
						Log.Verbose("Check the following session: " + session.SessionId);
						// The first running session with the same system, client and language and
						// a set user gives that user; the footprint records "" for no match while
						// the method returns null.
						if (session.CurrentSystemID != null && session.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentClient != null && session.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentLanguage != null && session.CurrentLanguage.Equals(language, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentUser.IsSet())
						{
							Log.Verbose("Found running session with almost the same parameters to reuse, assuming that we can reuse this with the same user => " + session.SessionId);
							footprint.SetResult(session.CurrentUser);
							return session.CurrentUser;
						}
					}
				}
				footprint.SetResult("");
				return null;
			}
		}

		/// <summary>
		/// This method returns the number of sessions currently running in the specified system and client.
		/// </summary>
		/// <returns>the number of sessions currently running in the specified system and client</returns>
		internal int GetSessionCount(String systemId, String client, String user, String language, RfcDestinationDetails rfcDetails)
		{
			// Counts distinct session numbers among matching running sessions, so matches numbered
			// 1, 1 and 2 give 2. The language is replaced and logged, but the match uses only
			// system, client and user.
			using (Footprint footprint = new Footprint(null, "SystemId = ", systemId, "client = ", client))
			{
				int count = 0;
				// A plain list is searched with Contains before each add, so every session number
				// is counted once.
				List<int> iAlreadyProcessedSessionNr = new List<int>();
				if (rfcDetails != null)
				{
					if (rfcDetails.SystemId.IsSet())
					{
						systemId = rfcDetails.SystemId;
					}
					if (rfcDetails.Client.IsSet())
					{
						client = rfcDetails.Client;
					}
					if (rfcDetails.Language.IsSet())
					{
						language = rfcDetails.Language;
					}
					if (rfcDetails.User.IsSet())
					{
						user = rfcDetails.User;
					}
				}
				Log.Verbose("SystemId=" + systemId + "; Client=" + client + "; Language=" + language + "; User=" + user);
				lock (_runningSessions)
				{
					foreach (WellavexSession session in _runningSessions)
					{
						if (session == null)
						{
							Log.Verbose("Running session list contains an invalid session => skip");
							continue;
						}
						if (session.CurrentSystemID != null && session.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentClient != null && session.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase)
								&& session.CurrentUser != null && session.CurrentUser.IsEqualOnlyIfSet(user)
								&& !iAlreadyProcessedSessionNr.Contains(session.SessionNumber))
						{
							iAlreadyProcessedSessionNr.Add(session.SessionNumber);
						}
					}
				}
				count = iAlreadyProcessedSessionNr.Count;
				footprint.SetResult(count);
				return count;
			}
		}
	}
}
