/*
 * Runs the ISP checker from a Visual Studio toolbar and opens the tools that view its results.
 * Initialize fetches the DTE, builds one IspChecker shared by every handler, registers the toolbar
 * commands and follows solution open and close. Run ISP, the source analyzer, the Java GUI and the
 * debugger each work on their own background thread; each thread's finally block calls SetButtons,
 * which works out the toolbar's state from _isp.HasRun, _isp.ExitCode and which threads are still
 * alive. The chosen process count lives in _numberProcesses. It is saved to and read back from the
 * solution globals under "IspNumberProcesses", and the toolbar combo box reads and sets it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Thread = System.Threading.Thread;
using Process = System.Diagnostics.Process;

namespace Mivifen.Isp {
	/// <summary>
	/// The registration attributes declare to the shell the menu resource, the floating debugger
	/// tool window, the General page under ISP in Tools/Options and the package's own Guid.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[InstalledProductRegistration("#110", "#112", "0.3.0", IconResourceID = 400)] // Info on this package for Help/About
	[ProvideLoadKey("Standard", "0.3.0", "ISP", "Example Institute", 1)]
	[ProvideMenuResource(1000, 1)]
	[ProvideToolWindow(typeof(DebuggerToolWindow), Style = VsDockStyle.Float, Window = "3ae79031-e1bc-11d0-8f78-00a0c9110057")]
	[ProvideOptionPage(typeof(ToolsOptions), "ISP", "General", 2, 3, true)]
	[Guid("39db8d5d-3ca4-437f-bfaf-a7a7ac3384f2")]
	public sealed class IspPackage : Package {
		/// <summary>The command set of ispPlugin.vsct's guidIspCmdSet.</summary>
		public static readonly Guid CommandSetGuid = new Guid("981b89f9-70fd-4870-80ec-6b09248688e3");
		/// <summary>
		/// The SolutionEvents object is kept in a field because DTE event objects that are not
		/// referenced can be collected, and the Opened and AfterClosing handlers would then stop
		/// firing.
		/// </summary>
		private SolutionEvents _solutionEvents;
		/// <summary>
		/// Run ISP and Status are held as OleMenuCommand because SetButtons changes their Text,
		/// which MenuCommand does not expose.
		/// </summary>
		private OleMenuCommand _toolbarButton_RunIsp;
		private MenuCommand _toolbarButton_Configuration;
		private MenuCommand _toolbarButton_JavaGui;
		private MenuCommand _toolbarButton_SourceAnalyzer;
		private OleMenuCommand _toolbarButton_Status;

		private DTE2 _dte;
		/// <summary>
		/// This is the process count passed to _isp.Run and shown in the combo box. It defaults to
		/// 2, and values typed into the combo box must be at least 2.
		/// </summary>
		private int _numberProcesses;
		/// <summary>
		/// These are the combo box's dropdown entries, as strings.
		/// </summary>
		private string[] _numberProcessesChoices;
		
		private IspChecker _isp;
		/// <summary>
		/// Each viewer thread keeps its field while it runs, so the click handlers and SetButtons
		/// can tell from IsAlive whether it is still busy.
		/// </summary>
		private Thread _ispThread;
		private Thread _sourceThread;
		private Thread _javaThread;
		private Thread _debuggerThread;

		/// <summary>
		/// The debugger tool window is looked up once, on the first source analyzer click, and
		/// reused for every later Debugger.
		/// </summary>
		private ToolWindowPane _debuggerToolWindow;

		public IspPackage() {
			_numberProcesses = 2;
			// The 39 entries hold "2" through "40": i = 0 gives "2" and i = 38 gives "40".
			_numberProcessesChoices = new string[39];
			for(int i = 0; i < _numberProcessesChoices.Length; i++)
				_numberProcessesChoices[i] = (i + 2).ToString();
		}

		/// <summary>
		/// Registers the toolbar's commands (ispPlugin.vsct) and follows the solution's opening and closing.
		/// </summary>
		protected override void Initialize() {
			base.Initialize();
			_dte = GetService(typeof(SDTE)) as DTE2;
			// The checker gets the options page object, so it reads the settings as they stand
			// when it runs.
			_isp = new IspChecker(_dte, GetDialogPage(typeof(ToolsOptions)) as ToolsOptions);

			OleMenuCommandService commands = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
			// Every command here uses CommandSetGuid, and its id must match the entries in the
			// .vsct command table or the button will not bind.
			_toolbarButton_RunIsp = new OleMenuCommand(RunISP_Click, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidRunISP));
			_toolbarButton_Configuration = new OleMenuCommand(Configuration_Click, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidConfiguration));
			_toolbarButton_SourceAnalyzer = new OleMenuCommand(SourceAnalyzer_Click, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidSourceAnalyzer));
			_toolbarButton_JavaGui = new OleMenuCommand(JavaGUI_Click, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidJavaGUI));
			_toolbarButton_Status = new OleMenuCommand(IspStatusDisplay_Click, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidStatusDisplay));
			commands.AddCommand(_toolbarButton_RunIsp);
			// The combo box needs two commands. cmdidNumberProcesses gets and sets the current
			// value, and cmdidNumberProcessesGetList supplies the dropdown items.
			commands.AddCommand(new OleMenuCommand(NumberProcesses_Changed, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidNumberProcesses)));
			commands.AddCommand(new OleMenuCommand(NumberProcesses_List, new CommandID(CommandSetGuid, (int)PkgCmdIDList.cmdidNumberProcessesGetList)));
			commands.AddCommand(_toolbarButton_Configuration);
			commands.AddCommand(_toolbarButton_SourceAnalyzer);
			commands.AddCommand(_toolbarButton_JavaGui);
			commands.AddCommand(_toolbarButton_Status);

			// The handler covers every unhandled exception in the AppDomain, including those from
			// the worker threads started below, and shows it in a message box.
			AppDomain.CurrentDomain.UnhandledException += UnhandledException;
			_solutionEvents = _dte.Events.SolutionEvents;
			_solutionEvents.Opened += SolutionOpened;
			_solutionEvents.AfterClosing += SolutionClosed;
			// If a solution is already open when the package loads, Opened will not fire for it,
			// so the open-solution setup runs directly.
			if(_dte.Solution.IsOpen)
				SolutionOpened();
			else
				SetButtons(ButtonState.NoProjectOpened);
		}

		private void UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			Exception ex = e.ExceptionObject as Exception;
			if(ex != null) {
				// An ExceptionObject that is not an Exception is ignored.
				Utils.MessageBox(ex, Utils.StringFormat(Resources.UnhandledException, ex.Message));
			}
		}

		private void SolutionOpened() {
			// See if we have a saved value for the Number of Processes variable
			try {
				// The saved count is read only if it was marked as persistent. Any failure from
				// the Globals calls is swallowed, and _numberProcesses then keeps its current
				// value.
				if(_dte.Solution.Globals.get_VariablePersists("IspNumberProcesses"))
					Utils.TryParseInt(_dte.Solution.Globals.get_VariableValue("IspNumberProcesses").ToString(), out _numberProcesses);
			}
			catch {
			}

			SetButtons(ButtonState.NotRunIsp);
		}

		private void SolutionClosed() {
			SetButtons(ButtonState.NoProjectOpened);
			// The log file is removed on close, so a later solution does not offer the previous
			// run's results.
			_isp.RemoveLogFile();
		}

		#region Events from the Toolbar Buttons

			/// <summary>
			/// Will attempt to run the ISP on our project.  If there was an error, an appropriate dialog will be shown to the user
			/// </summary>
			private void RunISP_Click(object sender, EventArgs e) {
				// The same button toggles between starting and stopping. While a run is alive, a
				// click aborts it and disables the button until the thread's finally block calls
				// SetButtons again.
				if(_ispThread != null && _ispThread.IsAlive) {
					_toolbarButton_RunIsp.Enabled = false;
					_ispThread.Abort();
				}
				else {
					ToolsOptions options = GetDialogPage(typeof(ToolsOptions)) as ToolsOptions;
					if(options == null) {
						Utils.MessageBox(null, Resources.Message_IspOptionsDialogNotLoaded, MessageBoxIcon.Error);
						return;
					}

					if(options.ShowIspCompileDialog) {
						DialogResult result = Utils.MessageBox(null, Resources.Message_RunningIspWarningMessage, null, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						if(result == DialogResult.No) {
							return;
						}
					}

					SetButtons(ButtonState.RunningIsp);

					// The run happens off the UI thread so Visual Studio stays responsive.
					// Failures of the status bar animation are ignored, so they cannot stop the
					// run.
					_ispThread = new Thread(() => {
						try {
							try { _dte.StatusBar.Animate(true, vsStatusAnimation.vsStatusAnimationGeneral); }catch{}
							// The previous log is removed before the new run starts, so a failed
							// run does not leave old results looking current.
							_isp.RemoveLogFile();
							_isp.Run(_numberProcesses);
						}
						catch(ThreadAbortException) {
							// We aborted the thread
						}
						catch(Exception ex) {
							Utils.MessageBox(ex, Utils.StringFormat("{0}\n{1}", Resources.Message_ErrorRunningIsp, ex.Message), MessageBoxIcon.Error);
						}
						finally {
							try { _dte.StatusBar.Animate(false, vsStatusAnimation.vsStatusAnimationGeneral); }catch{}

							// After an abort or an error, the toolbar state comes from whether the
							// checker has a result, so the viewer buttons stay disabled when there
							// is none.
							if (_isp.HasRun)
							{
								SetButtons(ButtonState.RanIsp);
							}
							else
							{
								SetButtons(ButtonState.NotRunIsp);
							}
						}
					});

					_ispThread.Start();
				}
			}
			
			/// <summary>
			/// The shell calls this handler with OutValue set when it wants the current text, and
			/// with InValue set when the user has chosen a value. Getting both at once is not a
			/// valid call, so the handler returns.
			/// </summary>
			private void NumberProcesses_Changed(object sender, EventArgs e) {
				if(e == null || e == EventArgs.Empty) {
					//not supported
					return;
				}

				OleMenuCmdEventArgs args = e as OleMenuCmdEventArgs;
				if(args == null) {
					return;
				}

				string newChoice = args.InValue as string;
				IntPtr output = args.OutValue;

				if(output != IntPtr.Zero && newChoice != null) {
					return;
				}

				if(output != IntPtr.Zero) {
					// when output is non-null, the comma command filter is querying the current
					// string for display (such as when the dialog is first popped up after
					// the user clicks in the drop down. you must put the current string into
					// a variant and ole aut set it into the variant pointed to by pvaOut
					string currentChoice = _numberProcesses.ToString();
					// The current count is written as a VARIANT string into the memory the shell
					// passed in.
					Marshal.GetNativeVariantForObject(currentChoice, output);
				}
				else if(newChoice != null) {
					// when input is non-null, the user has made a new choice and
					// the input string contains the new value.  notice that
					// we do the handling when pvaIn is not null.
					//
					int val;
					// For example, "8" sets the count to 8, while "1" or "abc" only shows a
					// message and keeps the old value.
					if(Utils.TryParseInt(newChoice, out val) && val >= 2)
						SetNewNumberProcessesValue(val);
					else
						Utils.MessageBox(null, Resources.Message_NumberProcessesInvalid, MessageBoxIcon.Information);
				}

			}

			/// <summary>
			/// The dropdown list is only ever read. A call that passes an input value is ignored,
			/// and a query gets the whole _numberProcessesChoices array marshalled into the output
			/// VARIANT.
			/// </summary>
			private void NumberProcesses_List(object sender, EventArgs e) {
				if(e == null || e == EventArgs.Empty) {
					//not supported
					return;
				}

				OleMenuCmdEventArgs args = e as OleMenuCmdEventArgs;
				if(args != null) {
					object inParam = args.InValue;
					IntPtr outParam = args.OutValue;
					if(inParam != null) {
						//making OleCommandFilter happy at least, but not needed since this basically
						//won't occur, and if it does occur, it's transitory
						return;
					}
					else if(outParam != IntPtr.Zero) {
						Marshal.GetNativeVariantForObject(_numberProcessesChoices, outParam);
					}
					else {
						return;
					}
				}
			}
			
		#endregion

		#region The other events from our menu

			/// <summary>
			/// The dialog is modal. Its NumberProcesses is stored whatever the dialog returns, and
			/// SetNewNumberProcessesValue skips the save when the value did not change.
			/// </summary>
			private void Configuration_Click(object sender, EventArgs e) {
				try {
					ConfigurationDialog newDialog = new ConfigurationDialog(_dte.Solution);
					newDialog.NumberProcesses = _numberProcesses;
					newDialog.ShowDialog();

					// Store the chosen number of processes
					SetNewNumberProcessesValue(newDialog.NumberProcesses);
				}
				catch(Exception ex) {
					Utils.MessageBox(ex, Utils.StringFormat("{0}\n{1}", Resources.Message_ErrorRunningIspConfiguration, ex.Message));
				}
			}

			/// <summary>
			/// Will show the source analyzer for the log file written out by the ISP and, if asked for, start debugging the chosen interleaving
			/// </summary>
			private void SourceAnalyzer_Click(object sender, EventArgs e) {
				// See if the thread is already running
				if(_sourceThread != null && _sourceThread.IsAlive) {
					Utils.MessageBox(null, Resources.SourceAnalyzer_InUse, MessageBoxIcon.Warning);
					return;
				}

				// Make sure we've run the something that is worth looking at
				if(!_isp.HasRun) {
					Utils.MessageBox(null, Resources.Message_NoLogFile, MessageBoxIcon.Information);
					return;
				}

				// The analyzer is refused while another instance runs and when no log exists. The
				// options page is read here because its UseIssueOrder setting is captured by the
				// thread below.
				ToolsOptions options = GetDialogPage(typeof(ToolsOptions)) as ToolsOptions;
				if(options == null) {
					Utils.MessageBox(null, Resources.Message_IspOptionsDialogNotLoaded, MessageBoxIcon.Error);
					return;
				}

				// Make sure we have our debugger toolwindow opened
				if(_debuggerToolWindow == null) {
					// Passing true creates instance 0 of the tool window if it does not exist yet.
					_debuggerToolWindow = FindToolWindow(typeof(DebuggerToolWindow), 0, true);
				}

				// The toolbar is updated before the thread starts, so the user cannot launch a
				// second analyzer in the meantime.
				SetButtons(ButtonState.RunningSourceAnalyzer);
				_sourceThread = new Thread(delegate() {
					try {
						IspStepperGui gui = new IspStepperGui(_isp.LogFile, options.UseIssueOrder);
						gui.ShowDialog();
						if(gui.DebugProject) {
							// Make sure the debugger is available to be used before we start
							if(_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode) {
								Utils.MessageBox(null, "The debugger could not be started, because it is already in use.", MessageBoxIcon.Warning);
								return;
							}
							// Stop the previous debug session if it's already running
							if(_debuggerThread != null && _debuggerThread.IsAlive) {
								// Any earlier debug thread is aborted and joined before the new
								// one starts, so only one Debugger drives Visual Studio at a time.
								_debuggerThread.Abort();
								_debuggerThread.Join();
							}
							// Start a new thread here
							_debuggerThread = new Thread(delegate() {
								try {
									// The process count comes from _isp, the run that wrote the
									// log, not from the combo box value, which may have changed
									// since.
									Debugger debugger = new Debugger(gui.DebugInterleaving, gui.DebugTransition, _isp.NumberProcesses, _isp.ProjectsList, _dte, GetDialogPage(typeof(ToolsOptions)) as ToolsOptions, _debuggerToolWindow as DebuggerToolWindow);
									debugger.Start();
								}
								catch(ThreadAbortException) {
									//it was probably the debugger that aborted, so we're done, the plugin has at least stopped freezing VS now
								}
								catch(Exception ex) {
									Utils.MessageBox(ex, "There was an error when debugging the application: " + ex.Message);
								}
							});
							_debuggerThread.Start();
						}
					}
					catch(FileNotFoundException ex) {
						// A log file that cannot be found is removed from the checker, so the
						// viewers are not offered for it again.
						Utils.MessageBox(ex, Utils.StringFormat(Resources.SourceAnalyzer_FileNotFound, _isp.LogFile), MessageBoxIcon.Error);
						_isp.RemoveLogFile();
					}
					catch(NoMpiCallException ex) {
						Utils.MessageBox(ex, Resources.SourceAnalyzer_NoCalls, MessageBoxIcon.Information);
					}
					catch(Exception ex) {
						Utils.MessageBox(ex, Utils.StringFormat(Resources.Message_ErrorRunningSourceAnalyzer, ex.Message), MessageBoxIcon.Error);
					}
					finally {
						// The field is cleared before SetButtons because this finally block runs
						// on the analyzer thread, which is still alive. Without this, SetButtons
						// would keep the source analyzer button disabled.
						_sourceThread = null;
						if(_isp.HasRun)
							SetButtons(ButtonState.RanIsp);
						else
							SetButtons(ButtonState.NotRunIsp);
					}
				});
				// The thread is set to STA because WinForms ShowDialog needs a single-threaded
				// apartment.
				_sourceThread.SetApartmentState(ApartmentState.STA);
				_sourceThread.Start();
			}

			/// <summary>
			/// Will pass some arguments to java.exe to open up the isp_ui.
			/// </summary>
			private void JavaGUI_Click(object sender, EventArgs e) {
				// See if the thread is already running
				if (_javaThread != null && _javaThread.IsAlive) {
					Utils.MessageBox(null, Resources.Message_JavaGuiInUse, MessageBoxIcon.Warning);
					return;
				}

				// Make sure we've run the something that is worth looking at
				if (!_isp.HasRun) {
					Utils.MessageBox(null, Resources.Message_NoLogFile, MessageBoxIcon.Information);
					return;
				}

				ToolsOptions options = GetDialogPage(typeof(ToolsOptions)) as ToolsOptions;
				if (options == null) {
					Utils.MessageBox(null, Resources.Message_IspOptionsDialogNotLoaded, MessageBoxIcon.Error);
					return;
				}

				// Find the full path for ispui.jar file
				FileInfo ispUiPath = options.IspUiFile;
				// IspUiFile is null when ispui.jar cannot be located, and the GUI cannot start
				// without it.
				if(ispUiPath == null) {
					Utils.MessageBox(null, Utils.StringFormat(Resources.Message_CannotFindFile, "ispui.jar"), MessageBoxIcon.Error);
					return;
				}

				SetButtons(ButtonState.RunningJavaGui);
				_javaThread = new Thread(delegate() {
					try {
						try {
							using(Process process = new Process()) {
								process.StartInfo.FileName = options.JavaExecutable;
								// The arguments have the form -Xmx256m -jar "jar path" "log path".
								// The quotes keep paths that contain spaces intact.
								process.StartInfo.Arguments = Utils.StringFormat("-Xmx256m -jar \"{0}\" \"{1}\"", ispUiPath.FullName, _isp.LogFile);

								process.StartInfo.RedirectStandardError = false;
								process.StartInfo.RedirectStandardOutput = false;
								process.StartInfo.RedirectStandardInput = false;
								process.StartInfo.CreateNoWindow = true;
								process.StartInfo.UseShellExecute = false;
								process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
								process.StartInfo.WorkingDirectory = Path.GetTempPath();

								process.Start();
								// The thread waits until the Java window closes, so it stays alive
								// and the Java GUI button stays disabled while the GUI is open.
								process.WaitForExit(Int32.MaxValue - 1);
							}
						}
						catch(Win32Exception ex) {
							// Native error 2 means the file was not found and becomes a friendly
							// "cannot find java.exe" message. Any other Win32 error is rethrown to
							// the outer catch.
							if(ex.NativeErrorCode == 2) // 2 == File not found
								Utils.MessageBox(ex, Utils.StringFormat(Resources.Message_CannotFindFile, "java.exe"), MessageBoxIcon.Error);
							else
								throw;
						}
					}
					catch(Exception ex) {
						Utils.MessageBox(ex, Utils.StringFormat("{0}\n{1}", Resources.Message_ErrorRunningJavaGui, ex.Message));
					}
					finally {
						// The field is cleared for the same reason as in the analyzer thread.
						// RanIsp is always right here, because this button is reachable only after
						// the checker has run.
						_javaThread = null;
						SetButtons(ButtonState.RanIsp);
					}
				});

				_javaThread.Start();
			}

			private void IspStatusDisplay_Click(object sender, EventArgs e) {
				string message = null;

				// Exit code 0 means no deadlock, 1 a deadlock and 3 an assertion violation. Any
				// other code is reported with its number and ExitCodeString.
				if(_isp.IsRunning) {
					message = Utils.StringFormat("{0}\n\n{1}", Utils.StringFormat(Resources.IspStatus_IspRunning, _isp.NumberProcesses), Utils.StringFormat(Resources.IspStatus_Stats_Running, _isp.NumberInterleavings, _isp.ElapsedTime));
				}
				else if(_isp.HasRun) {
					switch(_isp.ExitCode) {
						case 0:
							message = Utils.StringFormat("{0}\n\n{1}", Utils.StringFormat(Resources.IspStatus_NoDeadlocks, _isp.NumberProcesses), Utils.StringFormat(Resources.IspStatus_Stats, _isp.NumberInterleavings, _isp.ElapsedTime));
							break;
						case 1:
							message = Utils.StringFormat("{0}\n\n{1}", Utils.StringFormat(Resources.IspStatus_Deadlock, _isp.NumberProcesses), Utils.StringFormat(Resources.IspStatus_Stats, _isp.NumberInterleavings, _isp.ElapsedTime));
							break;
						case 3:
							message = Utils.StringFormat("{0}\n\n{1}", Utils.StringFormat(Resources.IspStatus_AssertionViolation, _isp.NumberProcesses), Utils.StringFormat(Resources.IspStatus_Stats, _isp.NumberInterleavings, _isp.ElapsedTime));
							break;
						default:
							message = Utils.StringFormat("{0}\n\n{1}", Utils.StringFormat(Resources.IspStatus_UnknownError, _isp.NumberProcesses, _isp.ExitCode, _isp.ExitCodeString), Utils.StringFormat(Resources.IspStatus_Stats, _isp.NumberInterleavings, _isp.ElapsedTime));
							break;
					}
				}
				else {
					message = Resources.IspStatus_NotRun;
				}

				if(message != null) {
					Utils.MessageBox(null, message, MessageBoxIcon.Information);
				}
			}

		#endregion
		
		#region Other Stuff

			/// <summary>
			/// These are the toolbar states that SetButtons maps to button enablement and status
			/// text.
			/// </summary>
			private enum ButtonState { NoProjectOpened, NotRunIsp, RunningIsp, RanIsp, RunningJavaGui, RunningSourceAnalyzer };

			/// <summary>
			/// SetButtons must be called after Initialize has created the command objects, because
			/// each case writes to them directly.
			/// </summary>
			private void SetButtons(ButtonState state) {
				switch (state) {
					case ButtonState.NotRunIsp:
						_toolbarButton_RunIsp.Enabled = true;
						_toolbarButton_RunIsp.Text = "Run ISP";
						_toolbarButton_Configuration.Enabled = true;
						_toolbarButton_JavaGui.Enabled = false;
						_toolbarButton_SourceAnalyzer.Enabled = false;
						_toolbarButton_Status.Text = Resources.IspShortStatus_NotRun;
						break;
					case ButtonState.RanIsp:
						_toolbarButton_RunIsp.Enabled = true;
						_toolbarButton_RunIsp.Text = "Run ISP";
						_toolbarButton_Configuration.Enabled = true;
						// The viewer buttons stay disabled while their own thread is still alive,
						// even after the run has finished.
						_toolbarButton_JavaGui.Enabled = (_javaThread == null || !_javaThread.IsAlive);
						_toolbarButton_SourceAnalyzer.Enabled = (_sourceThread == null || !_sourceThread.IsAlive);

						// The status text shows a running viewer first, then the exit code. For
						// example, with no viewer running, exit code 3 shows the
						// assertion-violation text.
						if(_sourceThread != null && _sourceThread.IsAlive)
							_toolbarButton_Status.Text = Resources.IspShortStatus_SourceAnalyzerRunning;
						else if(_javaThread != null && _javaThread.IsAlive)
							_toolbarButton_Status.Text = Resources.IspShortStatus_JavaGuiRunning;
						else if(_isp.ExitCode == 1)
							_toolbarButton_Status.Text = Resources.IspShortStatus_Deadlock;
						else if(_isp.ExitCode == 3)
							_toolbarButton_Status.Text = Resources.IspShortStatus_AssertionViolation;
						else if(_isp.ExitCode == 4)
							_toolbarButton_Status.Text = Resources.IspShortStatus_Abort;
						else if(_isp.ExitCode == 5)
							_toolbarButton_Status.Text = Resources.IspShortStatus_InvalidRank;
						else if(_isp.ExitCode == 0)
							_toolbarButton_Status.Text = Resources.IspShortStatus_NoDeadlocks;
						else
							_toolbarButton_Status.Text = Resources.IspShortStatus_Error;
						break;
					case ButtonState.NoProjectOpened:
						_toolbarButton_RunIsp.Enabled = false;
						_toolbarButton_RunIsp.Text = "Run ISP";
						_toolbarButton_Configuration.Enabled = false;
						_toolbarButton_JavaGui.Enabled = false;
						_toolbarButton_SourceAnalyzer.Enabled = false;
						_toolbarButton_Status.Text = Resources.IspShortStatus_NoProjects;
						break;
					case ButtonState.RunningIsp:
						// Run ISP stays enabled during a run, labelled "Stop ISP", so the same
						// button can abort the thread.
						_toolbarButton_RunIsp.Enabled = true;
						_toolbarButton_RunIsp.Text = "Stop ISP";
						_toolbarButton_Configuration.Enabled = false;
						_toolbarButton_JavaGui.Enabled = false;
						_toolbarButton_SourceAnalyzer.Enabled = false;
						_toolbarButton_Status.Text = Resources.IspShortStatus_IspRunning;
						break;
					case ButtonState.RunningJavaGui:
						_toolbarButton_RunIsp.Enabled = false;
						_toolbarButton_RunIsp.Text = "Run ISP";
						_toolbarButton_Configuration.Enabled = true;
						_toolbarButton_JavaGui.Enabled = false;
						_toolbarButton_SourceAnalyzer.Enabled = (_sourceThread == null || !_sourceThread.IsAlive);
						_toolbarButton_Status.Text = Resources.IspShortStatus_JavaGuiRunning;
						break;
					case ButtonState.RunningSourceAnalyzer:
						_toolbarButton_RunIsp.Enabled = false;
						_toolbarButton_RunIsp.Text = "Run ISP";
						_toolbarButton_Configuration.Enabled = true;
						_toolbarButton_JavaGui.Enabled = (_javaThread == null || !_javaThread.IsAlive);
						_toolbarButton_SourceAnalyzer.Enabled = false;
						_toolbarButton_Status.Text = Resources.IspShortStatus_SourceAnalyzerRunning;
						break;
				}
			}

			/// <summary>
			/// The in-memory value is updated first, so a failed save still changes the count used
			/// by the next run.
			/// </summary>
			private void SetNewNumberProcessesValue(int val) {
				//don't do anything if there's no change
				if(val == _numberProcesses)
					return;

				try {
					_numberProcesses = val;

					// We wrap this with a try/catch block because these values can only be saved when the solution is open
                    if (_dte.Solution.Count > 0)
                    {
                        // The count is saved only when the solution has at least one project, and
                        // marking it persistent makes it survive in the solution file.
                        _dte.Solution.Globals.set_VariableValue("IspNumberProcesses", val);
                        _dte.Solution.Globals.set_VariablePersists("IspNumberProcesses", true);
                    }
				}
				catch {
				}
			}

		#endregion

	}
}
