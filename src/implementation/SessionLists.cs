/*
 * Tracks sessions in four lists by lifecycle stage: starting, running, cached and to-destroy.
 * Sessions are added with the Add methods and looked up by session id or by main-frame window
 * handle, optionally being removed from the list that holds them. Each list is its own lock
 * object. The _shuttingDown flag makes the Add methods and RemoveSession do nothing while
 * OnShutdown notifies every session and empties the lists. Query methods compare running and
 * cached sessions by host and client, appearance settings, system id, language and user, to decide
 * whether a session can be reused, to count compatible sessions, or to count distinct session
 * numbers.
 */
using System;
using System.Collections.Generic;

using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    internal class SessionLists
    {
        /// <summary>
        /// True only while OnShutdown runs. During that time the Add methods and RemoveSession
        /// return at once, so they cannot change the lists that are being enumerated and cleared.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// Each list is used as its own lock object. Every method here that walks or changes a list
        /// locks that same list instance. The live-list getters further down are the exception.
        /// </summary>
        private readonly List<WellavexSession> _startingSessions = new List<WellavexSession>();
        private readonly List<WellavexSession> _sessionsToDestroy = new List<WellavexSession>();
        /// <summary>
        /// AddCachedSession only adds CachedWellavexSession objects. The lookups cast entries back
        /// with "as", so an entry of any other type would come back as null.
        /// </summary>
        private readonly List<WellavexSession> _cachedSessions = new List<WellavexSession>();
        private readonly List<WellavexSession> _runningSessions = new List<WellavexSession>();

        internal void AddStartingSession(WellavexSession session)
        {
            // A session offered during shutdown is dropped without being stored, and it is not
            // sent a shutdown notification either.
            if (_shuttingDown) return;
            lock (_startingSessions)
            {
                _startingSessions.Add(session);
            }
            // The count is read after the lock has been released, so it is only a snapshot for the
            // log.
            Log.Debug(@"AddStartingSession: " + session + @" - #starting sessions=", _startingSessions.Count);
        }

        internal void AddRunningSession(WellavexSession session)
        {
            if (_shuttingDown) return;
            lock (_runningSessions)
            {
                _runningSessions.Add(session);
            }
            Log.Debug(@"AddRunningSession: " + session + @" - #running sessions=", _runningSessions.Count);
        }

        internal void AddCachedSession(CachedWellavexSession session)
        {
            if (_shuttingDown) return;
            lock (_cachedSessions)
            {
                _cachedSessions.Add(session);
            }
            Log.Debug(@"AddCachedSession: " + session + @" - #cached sessions=", _cachedSessions.Count);
        }

        internal void AddSessionToDestroy(WellavexSession session)
        {
            if (_shuttingDown) return;
            lock (_sessionsToDestroy)
            {
                _sessionsToDestroy.Add(session);
            }
            Log.Debug(@"AddSessionToDestroy: " + session + @" - #sessions to destroy= " + _sessionsToDestroy.Count);
        }

        /// <summary>
        /// Looks up without removing: it returns the first starting session whose id is equal to
        /// sessionId (ordinal string comparison), or null if there is none.
        /// </summary>
        internal WellavexSession FindStartingSession(string sessionId)
        {
            return FindAndRemoveSession(_startingSessions, sessionId, false);
        }

        /// <summary>
        /// Same id lookup as FindStartingSession, but the matching entry is also taken out of the
        /// starting list.
        /// </summary>
        internal WellavexSession FindAndRemoveStartingSession(string sessionId)
        {
            return FindAndRemoveSession(_startingSessions, sessionId, true);
        }

        internal List<WellavexSession> GetCachedSessions()
        {
            // These getters return the live internal lists, not copies, so callers that enumerate
            // them do so without the lists' locks.
            return _cachedSessions;
        }

        /// <summary>
        /// A non-zero handle is matched through window parentage (see the handle overload of
        /// FindAndRemoveSession). IntPtr.Zero means "no window known", and the oldest starting
        /// session is taken instead.
        /// </summary>
        internal WellavexSession FindAndRemoveStartingSession(IntPtr hwndMainFrame)
        {
            if(hwndMainFrame != IntPtr.Zero)
            {
                return FindAndRemoveSession(_startingSessions, hwndMainFrame, true);
            }
            // no session given --> check for any "starting" session and take this one
            lock (_startingSessions)
            {
                // Add always appends and Remove keeps the order, so index 0 is the earliest-added
                // starting session still present. With more than one candidate, the choice is only
                // a guess, which is why the warning is logged.
                if (_startingSessions.Count > 1)
                {
                    Log.Debug("WARNING: I might have picked the wrong session for failed WELLAVEX start");
                }
                var session = _startingSessions.Count > 0 ? _startingSessions[0] : null;
                // The nested call locks _startingSessions again. C# lock is re-entrant on the same
                // thread, so this does not deadlock. Holding the outer lock also stops another
                // thread from removing the chosen entry between reading it and removing it.
                return session == null ? null : FindAndRemoveStartingSession(session.SessionId);
            }
        }

        /// <summary>
        /// Unlike the starting and to-destroy variants, this matches the session's
        /// MainFrameWindowHandle directly instead of going through the wrapper window. A zero
        /// handle returns null without touching the list.
        /// </summary>
        internal WellavexSession FindAndRemoveRunningSession(IntPtr hwndMainFrame)
        {
            if (hwndMainFrame != IntPtr.Zero)
            {
                WellavexSession session = null;
                // If nothing matches, Remove(null) just returns false and null is returned.
                lock (_runningSessions)
                {
                    foreach (var sess in _runningSessions)
                    {
                        if (sess.MainFrameWindowHandle == hwndMainFrame)
                        {
                            session = sess;
                            break;
                        }
                    }
                    // Removal happens after the loop has ended, so the list is not changed while
                    // it is being enumerated.
                    _runningSessions.Remove(session);
                }
                return session;
            }
            return null;
        }

        /// <summary>
        /// Mirrors FindAndRemoveStartingSession(IntPtr): a non-zero handle is matched through the
        /// wrapper window, and a zero handle takes the oldest entry in the to-destroy list.
        /// </summary>
        internal WellavexSession FindAndRemoveSessionToDestroy(IntPtr hwndMainFrame)
        {
            if (hwndMainFrame != IntPtr.Zero)
            {
                return FindAndRemoveSession(_sessionsToDestroy, hwndMainFrame, true);
            }
            // no session given --> check for any session to destroy and take this one
            lock (_sessionsToDestroy)
            {
                if (_sessionsToDestroy.Count > 1)
                {
                    Log.Debug("WARNING: I might have picked the wrong session for failed WELLAVEX start");
                }
                var session = _sessionsToDestroy.Count > 0 ? _sessionsToDestroy[0] : null;
                // Re-entering the lock on _sessionsToDestroy in the id overload is allowed on the
                // same thread, and it keeps the pick and the removal atomic.
                return session == null ? null : FindAndRemoveSessionToDestroy(session.SessionId);
            }
        }

        private WellavexSession FindAndRemoveSessionToDestroy(string sessionId)
        {
            return FindAndRemoveSession(_sessionsToDestroy, sessionId, true);
        }

        private WellavexSession FindAndRemoveRunningSession(string sessionId)
        {
            return FindAndRemoveSession(_runningSessions, sessionId, true);
        }

        /// <summary>
        /// Uses the shared helper with bRemove false, so the running list is left unchanged.
        /// </summary>
        internal WellavexSession FindRunningSession(string sessionId)
        {
            return FindAndRemoveSession(_runningSessions, sessionId, false);
        }

        /// <summary>
        /// The as-cast returns null for an entry that is not a CachedWellavexSession, even though
        /// that entry has already been removed from the list.
        /// </summary>
        internal CachedWellavexSession FindAndRemoveCachedSession(string sessionId)
        {
            return FindAndRemoveSession(_cachedSessions, sessionId, true) as CachedWellavexSession;
        }

        /// <summary>
        /// Without a match on the requested user, the last compatible entry wins. Example: with
        /// cached A(user X), B(user Y), C(user Z) and requested user Y, A is taken first, then B
        /// replaces it, and C does not replace B because B already has user Y, so B is returned.
        /// </summary>
        internal CachedWellavexSession FindCompatibleCachedSession(string host, string client, string user, AccSettings accSettings)
        {
            // A null host or client returns null before the list is locked or scanned.
            if (_cachedSessions == null || host == null || client == null)
            {
                return null;
            }

            CachedWellavexSession result = null;
            lock (_cachedSessions)
            {
                foreach (var session in _cachedSessions)
                {
                    // this only works if the host is a system id (because in case of application servers we don't know the host a priori, won't work with dynamic tenant access either)
                    // in the latter case we need to remove the cached session permanently first
                    if (SameHostAndClient(session, host, client)) 
                    {
                        // The last compatible entry in the list wins, unless an earlier one already
                        // belongs to the requested user.
                        if (SameAppearance(session as CachedWellavexSession, accSettings) &&
                            !(result != null && user.IsSet() && user.Equals(result.CurrentUser, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            result = session as CachedWellavexSession;
                        }
                    }
                }
            }

            // When no entry matched the requested user, the result may belong to someone else.
            // Example: with A(X), B(Z) and requested user Y, the scan ends on B, and because Z
            // differs from Y, null is returned. If either user is unset, the entry is returned
            // without this check.
            if (result != null && result.CurrentUser.IsSet() && user.IsSet())
            {
                if(!result.CurrentUser.Equals(user, StringComparison.CurrentCultureIgnoreCase)) // we have "user" only when reusing sessions is possible already (e.g. with SNC when using WebGUI later - so this is a double check)
                {
                    // user are not identical, so we cannot use this cached session as it was login for another user,
                    // but keep the cached session because it can be used for another WebGUI
                    Log<Ambits.WellaVex>.Verbose("Found a cached session, but users are not identical (CachedSession.User = " + result.CurrentUser + ", Connection.User = " + user + "). We could not use this cached session and just skip it.");
                    result = null;
                }
            }
            return result;
        }

        // act as "WellavexSession" (not using CachedSession) because CachedSession has not all parameters set (e.g. EAI prefix)
        private static bool SameAppearance(WellavexSession session, AccSettings accSettings = null)
        {
            // When no settings are passed, the session is compared with the environment's current
            // settings, which is what CountCompatibleSessions relies on. All five appearance
            // values must match: Theme is compared with Equals and the others with ==.
            AccSettings actualAccSetting = accSettings ?? WellavexEnvironment.CurrentAccSettings();
            return session.AppearanceAccSettings.Theme.Equals(actualAccSetting.Theme)
                   && session.AppearanceAccSettings.FontSize == actualAccSetting.FontSize
                   && session.AppearanceAccSettings.OpticalZoom == actualAccSetting.OpticalZoom
                   && session.AppearanceAccSettings.IsAccMode == actualAccSetting.IsAccMode
                   && session.AppearanceAccSettings.IsAnimatedFocusOn == actualAccSetting.IsAnimatedFocusOn;
        }

        /// <summary>
        /// Sums matches from the running and cached lists. Each list is locked separately, so the
        /// total is not taken from a single snapshot of both.
        /// </summary>
        internal int CountCompatibleSessions(string host, string client, bool skipStandaloneWellavex)
        {
            int nCount = CountCompatibleSessions(_runningSessions, host, client, skipStandaloneWellavex);
            nCount += CountCompatibleSessions(_cachedSessions, host, client, skipStandaloneWellavex);
            return nCount;
        }

        /// <summary>
        /// Returns 0 for a null list, host or client. A session counts only if it matches host and
        /// client and also matches the current appearance settings.
        /// </summary>
        private static int CountCompatibleSessions(ICollection<WellavexSession> list, string host, string client, bool skipStandaloneWellavex)
        {
            if (list == null || host == null || client == null)
            {
                return 0;
            }

            int nCount = 0;
            lock (list)
            {
                foreach (WellavexSession session in list)
                {
                    // Sessions without a wrapper window run as standalone WELLAVEX; when requested,
                    // they are left out of the count.
                    if (skipStandaloneWellavex && session.WrapperWndHandle == IntPtr.Zero)
                    {
                        continue;
                    }
                    if (SameHostAndClient(session, host, client))
                    {
                        if (SameAppearance(session))
                        {
                            nCount++;
                        }
                    }
                }
            }
            return nCount;
        }

        private static bool SameHostAndClient(IWellaVexSession s1, string host, string client)
        {
            // Only the requested host is cut at its first dot, and only when the dot is not the
            // first character. Example: "abc.domain" becomes "abc", which is then compared with
            // the session's CurrentHost without regard to case (invariant upper-casing). The
            // client comparison is exact and case-sensitive.
            int idxDot = host.IndexOf('.');
            if (idxDot > 0)
            {
                host = host.Substring(0, idxDot);
            }
            return s1.CurrentClient == client && s1.CurrentHost.ToUpperInvariant() == host.ToUpperInvariant();
        }

        /// <summary>
        /// Searches running, then starting, then to-destroy, then cached, and stops at the first
        /// list that held the id. So one call removes at most one entry. During shutdown it does
        /// nothing.
        /// </summary>
        internal void RemoveSession(string sessionId)
        {
            if (_shuttingDown) return;
            WellavexSession session = FindAndRemoveRunningSession(sessionId);
            if (session != null)
            {
                Log.Debug(@"Removed running session: " + session + @" - #running sessions=", _runningSessions.Count);
            }
            if (session == null)
            {
                session = FindAndRemoveStartingSession(sessionId);
                if (session != null)
                {
                    Log.Debug(@"Removed starting session: " + session + @" - #starting sessions=", _startingSessions.Count);
                }
            }
            if (session == null)
            {
                session = FindAndRemoveSessionToDestroy(sessionId);
                if (session != null)
                {
                    Log.Debug(@"Removed session marked as to-destroy: " + session + @" - #sessions to destroy= " + _sessionsToDestroy.Count);
                }
            }
            if (session == null)
            {
                // The cached list is searched last, and the result goes through the as-cast, so a
                // non-cached entry found here is removed but not logged.
                session = FindAndRemoveCachedSession(sessionId);
                if (session != null)
                {
                    Log.Debug(@"Removed session marked as cached: " + session + @" - #cached sessions= " + _cachedSessions.Count);
                }
            }
        }

        internal void DoShutdown(string reason)
        {
            // Shutdown goes through OnShutdown, which handles the flag, the logging and the
            // clearing.
            OnShutdown(reason);
        }

        private static void LogVerbose(string title, ICollection<WellavexSession> list, bool bLogItems)
        {
            // Returns before any work unless tracing is at verbose level or higher. The list is
            // enumerated without taking its lock.
            if (LogInfrastructure.TraceLevel < TraceLevels.Verbose)
            {
                return;
            }
            Log.Verbose(title + list.Count);

            if (bLogItems)
            {
                int i = 0;
                foreach (WellavexSession session in list)
                {
                    Log.Verbose("\t#" + i + @": " + session);
                    i++;
                }
            }
        }

        /// <summary>
        /// Logs the four counts in a fixed order. Each inner call checks the trace level again.
        /// </summary>
        private void LogVerbose(bool bLogItems)
        {
            if (LogInfrastructure.TraceLevel < TraceLevels.Verbose)
            {
                return;
            }
            LogVerbose(@"#starting sessions  : ", _startingSessions, bLogItems);
            LogVerbose(@"#sessions to destroy: ", _sessionsToDestroy, bLogItems);
            LogVerbose(@"#running sessions   : ", _runningSessions, bLogItems);
            LogVerbose(@"#cached sessions   : ", _cachedSessions, bLogItems);
        }


        /// <summary>
        /// Running sessions are notified first, then starting, to-destroy and cached ones. Each
        /// list is emptied right after its sessions are notified, so the second LogVerbose shows
        /// what, if anything, was added again in between.
        /// </summary>
        internal void OnShutdown(string reason)
        {
            using (new Footprint())
            {
                _shuttingDown = true;
                LogVerbose(true); // bLog = true: log all existing sessions
                OnShutdownAllSessions(_runningSessions, reason);
                OnShutdownAllSessions(_startingSessions, reason);
                OnShutdownAllSessions(_sessionsToDestroy, reason);
                OnShutdownAllSessions(_cachedSessions, reason);
                LogVerbose(true); // bLog = true: log all existing sessions
                // The flag is cleared at the end, so the lists accept new sessions again once
                // shutdown has finished.
                _shuttingDown = false;
            }
        }

        /// <summary>
        /// Each session is notified while the list's lock is held, and then the list is cleared. A
        /// change to the list during the foreach would make enumeration throw. The Add methods and
        /// RemoveSession return early while _shuttingDown is set, so calls through them cannot
        /// cause this.
        /// </summary>
        private static void OnShutdownAllSessions(List<WellavexSession> list, string reason)
        {
            if (list == null)
            {
                return;
            }

            lock (list)
            {
                foreach (WellavexSession session in list)
                {
                    session.OnShutdown(session.SessionId, reason);
                }
                list.Clear();
            }
        }

        /// <summary>
        /// Returns the first entry whose SessionId is equal to sessionId under ordinal string ==. A
        /// null sessionId matches an entry whose id is also null.
        /// </summary>
        private static WellavexSession FindAndRemoveSession(ICollection<WellavexSession> list, string sessionId, bool bRemove)
        {
            if(list == null)
            {
                return null;
            }

            lock (list)
            {
                foreach (WellavexSession session in list)
                {
                    if (session.SessionId == sessionId)
                    {
                        if (bRemove)
                        {
                            // Removing inside the foreach is only allowed because the method
                            // returns immediately afterwards. Continuing to enumerate after Remove
                            // would throw.
                            list.Remove(session);
                        }
                        return session;
                    }
                }
            }
            return null;
        }

        private static WellavexSession FindAndRemoveSession(ICollection<WellavexSession> list, IntPtr hwndMainFrame, bool bRemove)
        {
            if (list == null)
            {
                return null;
            }
            WellavexSession result = null;
            // The Win32 parent lookup is done before the lock is taken. A window with a parent is
            // treated as hosted in a wrapper window, and one without a parent is treated as
            // standing on its own.
            IntPtr wrapperHandle = Native.GetParent(hwndMainFrame);
            bool bHasParent = wrapperHandle != IntPtr.Zero;
            lock (list)
            {
                foreach (WellavexSession session in list)
                {
                    if (bHasParent)
                    {
                        // Win32 IsChild is true when the main frame is a child or deeper
                        // descendant of the session's wrapper window, so the first session whose
                        // wrapper contains the window wins.
                        if (Native.IsChild(session.WrapperWndHandle, hwndMainFrame))
                        {
                            result = session;
                            break;
                        }
                    }
                    else
                    {
                        // A window without a parent is paired with the first session that has no
                        // wrapper window. Nothing else ties them together.
                        if (session.WrapperWndHandle == IntPtr.Zero)
                        {
                            // no real check, return the first session
                            result = session;
                            // The warning uses the full list count, which also includes sessions
                            // that do have a wrapper window.
                            if (list.Count > 1)
                            {
                                Log.Debug("WARNING: I might have picked the wrong session for ex-place WELLAVEX window " + hwndMainFrame.ToString("X"));
                            }
                            break;
                        }
                    }
                }
                // Removal is done after the loop has ended, because changing the list inside the
                // foreach would break the enumeration.
                if(result != null && bRemove)
                {
                    list.Remove(result);
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the live list, not a copy, so the caller sees later changes and does not hold
        /// its lock.
        /// </summary>
        internal List<WellavexSession> GetAllRunningSessions()
        {
            return _runningSessions;
        }

        /// <summary>
        /// Always returns a new list, which is empty for a null url. A set SystemId is compared by
        /// exact ordinal equality. If neither SystemId nor Host is set, no session matches.
        /// </summary>
        internal List<WellavexSession> GetAllRunningSessionsForSystem(WellavexUrl url)
        {
            var resultList = new List<WellavexSession>();
            if (url == null) return resultList;
            lock (_runningSessions)
            {
                foreach (var wellaVexSession in _runningSessions)
                {
                    // The url's SystemId is checked for every session, so all sessions are
                    // compared under the same rule for a given url.
                    if (url.SystemId.IsSet())
                    {
                        if (wellaVexSession.CurrentSystemID == url.SystemId)
                        {
                            resultList.Add(wellaVexSession);
                        }
                    }
                    else if(url.Host.IsSet())
                    {
                        // Without a system id, the match is a substring test: the session's system id
                        // only has to occur somewhere in the URL host, ignoring case. A session that has
                        // no system id yet doesn't match.
                        if (wellaVexSession.CurrentSystemID.IsSet() && url.Host.ToLower().Contains(wellaVexSession.CurrentSystemID.ToLower()))
                        {
                            // Example: host "ab1.domain" matches a session with system id "AB1".
                            // Because this is a substring test, a host such as "xab1y" matches as
                            // well.
                            resultList.Add(wellaVexSession);
                        }
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Live list again: callers enumerate it without the lock on _startingSessions.
        /// </summary>
        internal List<WellavexSession> GetAllStartingSessions()
        {
            return _startingSessions;
        }

        /// <summary>
        /// Builds a new list with starting sessions first and running sessions after them. The two
        /// copies are taken under separate locks, not as one snapshot.
        /// </summary>
        internal List<WellavexSession> GetAllActiveSessions()
        {
            var activeSessions = new List<WellavexSession>();
            lock (_startingSessions)
            {
                activeSessions.AddRange(_startingSessions);
            }
            lock (_runningSessions)
            {
                activeSessions.AddRange(_runningSessions);
            }
            return activeSessions;
        }

        /// <summary>
        /// Considers only running sessions and returns true on the first match. sessionParameter is
        /// read straight away, so it must not be null.
        /// </summary>
        internal bool IsReusePossible(string systemId, ref IWellaVexSessionParameters sessionParameter)
        {
            using (var footprint = new Footprint(null, @"SystemId = ", systemId))
            {
                string client = sessionParameter.Client;
                string user = sessionParameter.User;
                string language = sessionParameter.Language;

                // if we have the additional parameters inside the "rfcDetails" we ignore the original parameters above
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

                Log.Verbose(@"SystemId=" + systemId + @"; Client=" + client + @"; Language=" + language + @"; User=" + user);
                lock (_runningSessions)
                {
                    foreach (var runningSession in _runningSessions)
                    {
                        if (runningSession == null)
                        {
                            Log.Verbose(@"Running session list contains an invalid session => skip");
                            continue;
                        }
                        Log.Verbose(@"Check the following session: " + runningSession.SessionId);
                        // System id, client and language are compared without regard to case under
                        // invariant culture. The user is compared with IsEqualOnlyIfSet. A session
                        // whose user is null never matches.
                        if (runningSession.CurrentSystemID != null && runningSession.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentClient != null && runningSession.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentLanguage != null && runningSession.CurrentLanguage.Equals(language, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentUser != null && runningSession.CurrentUser.IsEqualOnlyIfSet(user))
                        {
                            Log.Verbose(@"Found running session with almost the same parameters to reuse => " + runningSession.SessionId);
                            // now we check for snc != null which is a new signal which tell us to ignore the user as well ...
                            if (sessionParameter.rfcDetails != null && sessionParameter.rfcDetails.IsSnc && !user.IsSet())
                            {
                                // look for the currentUser and set it as user => we can reuse the session ... so SNC
                                Log.Verbose("SNC is activated => it is possible to reuse connection with user " + runningSession.CurrentUser);
                                sessionParameter.User = runningSession.CurrentUser;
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

        /// <summary>
        /// Returns the user of the first running session that matches system id, client and
        /// language and has a user set. It returns null if any input is unset or nothing matches.
        /// </summary>
        internal string GetUserForReusableSessions(string systemId, string client, string language)
        {
            using (var footprint = new Footprint(null))
            {
                // No SystemId or Client available - this sign is used to fail early if user is not provided in the input parameter
                if (!systemId.IsSet() || !client.IsSet() || !language.IsSet())
                {
                    return null;
                }

                Log.Verbose(@"SystemId=" + systemId + @"; Client=" + client + @"; Language=" + language);
                lock (_runningSessions)
                {
                    foreach (var runningSession in _runningSessions)
                    {
                        if (runningSession == null)
                        {
                            Log.Verbose(@"Running session list contains an invalid session => skip");
                            continue;
                        }
                        Log.Verbose(@"Check the following session: " + runningSession.SessionId);
                        if (runningSession.CurrentSystemID != null && runningSession.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentClient != null && runningSession.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentLanguage != null && runningSession.CurrentLanguage.Equals(language, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentUser.IsSet())
                        {
                            Log.Verbose(@"Found running session with almost the same parameters to reuse, assuming that we can reuse this with the same user => " + runningSession.SessionId);
                            footprint.SetResult(runningSession.CurrentUser);
                            return runningSession.CurrentUser;
                        }
                    }
                }
                // The traced result is an empty string, while the caller receives null.
                footprint.SetResult("");
                return null;
            }
        }

        /// <summary>
        /// Counts distinct SessionNumber values among matching running sessions, not sessions
        /// themselves. Example: three matches with session numbers 1, 1 and 2 give 2. rfcDetails
        /// overrides the arguments in the same way as in IsReusePossible.
        /// </summary>
        internal int GetSessionCount(string systemId, string client, string user, string language, RfcDestinationDetails rfcDetails)
        {
            using (var footprint = new Footprint(null, @"SystemId = ", systemId, @"client = ", client))
            {
                var result = 0;
                var testList = new List<int>();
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

                Log.Verbose(@"SystemId=" + systemId + @"; Client=" + client + @"; Language=" + language + @"; User=" + user);
                lock (_runningSessions)
                {
                    foreach (var runningSession in _runningSessions)
                    {
                        if (runningSession == null)
                        {
                            Log.Verbose(@"Running session list contains an invalid session => skip");
                            continue;
                        }
                        // The match requires system id and client (case-insensitive, invariant
                        // culture) and a user that passes IsEqualOnlyIfSet. Entries with a null
                        // id, client or user never count.
                        if (runningSession.CurrentSystemID != null && runningSession.CurrentSystemID.Equals(systemId, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentClient != null && runningSession.CurrentClient.Equals(client, StringComparison.InvariantCultureIgnoreCase) &&
                            runningSession.CurrentUser != null && runningSession.CurrentUser.IsEqualOnlyIfSet(user))
                        {
                            // List.Contains is a linear scan, which is enough to remove duplicates
                            // among the session numbers collected here.
                            if (!testList.Contains(runningSession.SessionNumber))
                            {
                                testList.Add(runningSession.SessionNumber);
                            }
                        }
                    }
                }
                result = testList.Count;
                footprint.SetResult(result);
                return result;
            }
        }
    }
}
