/*
 * Builds one project in a given solution configuration through the IDE automation model and blocks
 * the calling thread until the IDE reports that the project configuration is done. Build
 * subscribes to OnBuildProjConfigDone, starts the build while holding the lock on _buildDone, and
 * waits. The handler records any failure and then pulses the same object. Build rethrows that
 * stored exception after it wakes and has unsubscribed.
 */
using System;
using System.Threading;
using EnvDTE80;
using EnvDTE;

namespace Mivifen.Isp {
    internal class IspBuildThread {
        private DTE2 _dte;
        private String _solConfig;
        private Object _buildDone;
        private Object _threadDone;
        private Exception _buildFailed;
        private bool _buildStarted;
        private String _projUniqueName;

        public IspBuildThread(DTE2 dte, String solConfig, String projUniqueName) {
            _dte = dte;
            _solConfig = solConfig;
            _projUniqueName = projUniqueName;

            _buildDone = new Object();
            _threadDone = new Object();
        }

        /// <summary>
        /// Builds the project in the solution configuration and returns when the IDE reports it done.
        /// The lock is taken before the build starts, so the handler's pulse can't come before the wait.
        /// </summary>
        public void Build() {
            // The same BuildEvents instance is used to unsubscribe in the finally block.
            BuildEvents buildEvents = _dte.Events.BuildEvents;
            buildEvents.OnBuildProjConfigDone += BuildEvents_OnBuildProjConfigDone;
            try {
                lock (_buildDone) {
                    ((SolutionBuild2)_dte.Solution.SolutionBuild).BuildProject(_solConfig, _projUniqueName, false);
                    // Wait releases the lock, which lets the handler take it and pulse. The lock
                    // is taken again before the wait returns.
                    Monitor.Wait(_buildDone);
                }
            }
            finally {
                buildEvents.OnBuildProjConfigDone -= BuildEvents_OnBuildProjConfigDone;
            }
            if (_buildFailed != null) {
                throw _buildFailed;
            }
        }

        private void BuildEvents_OnBuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success) {
            // The exception is stored before the pulse, so Build sees it as soon as it wakes.
            if (!Success) {
                _buildFailed = new ApplicationException(Utils.StringFormat(Resources.Message_ProjectBuildFailed, Project));
            }
            lock (_buildDone) {
                Monitor.Pulse(_buildDone);
            }
        }
    }
}
