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
        /// The failure is recorded before the pulse, so a thread woken on _buildDone already sees
        /// _buildFailed.
        /// </summary>
        private void BuildEvents_OnBuildProjConfigDone(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success) {
            if (!Success) {
                _buildFailed = new ApplicationException(Utils.StringFormat(Resources.Message_ProjectBuildFailed, Project));
            }
            // Pulse needs the lock on the same object and wakes only a thread already waiting.
            lock (_buildDone) {
                Monitor.Pulse(_buildDone);
            }
        }
    }
}
