namespace Mivifen.Isp {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    ///     This is the user control for the debugger tool window.
    /// </summary>
    public class DebuggerToolWindowControl : UserControl {
        private TreeView _treeView;
        private TableLayoutPanel _tableLayoutPanel;
        private Button _btnNextTransition;
        private FlowLayoutPanel _flowLayoutPanel;
        private ComboBox _cmbBoxLockedRanks;
        private TreeNode _currentNode;
        private int _currentLockedRank;
        private Envelope _lastTransition;

        /// <summary>
        ///     General event representing the 'Next Transition' button getting clicked
        /// </summary>
        public event EventHandler NextTransitionClick;

        /// <summary>
        ///     General event representing a change in the rank to be locked. 
        ///     Will be -1 if no rank is to be locked.
        /// </summary>
        public event EventHandler<LockedRankChangedEventArgs> LockedRankChanged;

        /// <summary>
        ///     General event representing a click on a transition in the treeview
        /// </summary>
        public event EventHandler<TransitionClickedEventArgs> TransitionClicked;

        private void InitializeComponent() {
            this._treeView = new System.Windows.Forms.TreeView();
            this._tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this._flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._btnNextTransition = new System.Windows.Forms.Button();
            this._cmbBoxLockedRanks = new System.Windows.Forms.ComboBox();
            this._tableLayoutPanel.SuspendLayout();
            this._flowLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _treeView
            // 
            this._treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._treeView.Location = new System.Drawing.Point(3, 38);
            this._treeView.Name = "_treeView";
            this._treeView.Size = new System.Drawing.Size(405, 300);
            this._treeView.TabIndex = 0;
            this._treeView.DoubleClick += TreeView_DoubleClicked;
            // 
            // _tableLayoutPanel
            // 
            this._tableLayoutPanel.ColumnCount = 1;
            this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tableLayoutPanel.Controls.Add(this._treeView, 0, 1);
            this._tableLayoutPanel.Controls.Add(this._flowLayoutPanel, 0, 0);
            this._tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this._tableLayoutPanel.Name = "_tableLayoutPanel";
            this._tableLayoutPanel.RowCount = 2;
            this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tableLayoutPanel.Size = new System.Drawing.Size(411, 341);
            this._tableLayoutPanel.TabIndex = 1;
            // 
            // _flowLayoutPanel
            // 
            this._flowLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._flowLayoutPanel.AutoSize = true;
            this._flowLayoutPanel.Controls.Add(this._btnNextTransition);
            this._flowLayoutPanel.Controls.Add(this._cmbBoxLockedRanks);
            this._flowLayoutPanel.Location = new System.Drawing.Point(88, 3);
            this._flowLayoutPanel.Name = "_flowLayoutPanel";
            this._flowLayoutPanel.Size = new System.Drawing.Size(235, 29);
            this._flowLayoutPanel.TabIndex = 1;
            // 
            // _btnNextTransition
            // 
            this._btnNextTransition.Anchor = System.Windows.Forms.AnchorStyles.None;
            this._btnNextTransition.AutoSize = true;
            this._btnNextTransition.Location = new System.Drawing.Point(3, 3);
            this._btnNextTransition.Name = "_btnNextTransition";
            this._btnNextTransition.Size = new System.Drawing.Size(95, 23);
            this._btnNextTransition.TabIndex = 1;
            this._btnNextTransition.Text = "Next Transition";
            this._btnNextTransition.UseVisualStyleBackColor = true;
            this._btnNextTransition.Click += NextTransition_Click;
            // 
            // _cmbBoxLockedRanks
            // 
            this._cmbBoxLockedRanks.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbBoxLockedRanks.FormattingEnabled = true;
            this._cmbBoxLockedRanks.Location = new System.Drawing.Point(111, 3);
            this._cmbBoxLockedRanks.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this._cmbBoxLockedRanks.Name = "_cmbBoxLockedRanks";
            this._cmbBoxLockedRanks.Size = new System.Drawing.Size(121, 21);
            this._cmbBoxLockedRanks.TabIndex = 2;
            this._cmbBoxLockedRanks.SelectedIndexChanged += LockedRanks_Changed;
            // 
            // DebuggerToolWindowControl
            // 
            this.Controls.Add(this._tableLayoutPanel);
            this.Name = "DebuggerToolWindowControl";
            this.Size = new System.Drawing.Size(411, 341);
            this._tableLayoutPanel.ResumeLayout(false);
            this._tableLayoutPanel.PerformLayout();
            this._flowLayoutPanel.ResumeLayout(false);
            this._flowLayoutPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        ///     Tool window's constructor
        /// </summary>
        public DebuggerToolWindowControl() {
            InitializeComponent();
        }

        /// <summary>
        ///     Method called by the Debugger to set the interleaving. Includes initial
        ///     setup for user experience and needed data structures.
        /// </summary>
        /// <param name="interleaving">The interleaving to show</param>
        /// <param name="processes">Number of processes</param>
        public void SetInterleaving(IEnumerable<Envelope> interleaving, int processes) {
            _lastTransition = null;

            var ranks = new TreeNode[processes];

            var i = 0;
            for (; i < processes; i++)
            {
                ranks[i] = new TreeNode("Rank " + i);
                ranks[i].Expand();
            }

            i = 0;
            TreeNode newNode;
            foreach (var transition in interleaving)
            {
                // The number is the position in the whole interleaving, not within the rank, so
                // "5: ..." can appear under Rank 1.
                newNode = new TreeNode(Utils.StringFormat("{0}: {1}", i++, transition.ToString()));
                if (transition.IssueIndex < 0)
                    newNode.ForeColor = Color.Red;
                newNode.Tag = transition;
                // Rank must lie in 0 to processes - 1, or the array lookup throws.
                ranks[transition.Rank].Nodes.Add(newNode);

                // Ends as the final element of the interleaving, or stays null when it is empty.
                // SetTransition uses it to disable the Next Transition button.
                _lastTransition = transition;
            }

            // The old nodes are about to be dropped. Without this reset, SetTransition would grey
            // a node from the previous tree.
            _currentNode = null;

            if (_treeView.InvokeRequired)
                _treeView.Invoke(new MethodInvoker(() => {
                    _treeView.Nodes.Clear();
                    foreach (var node in ranks)
                        _treeView.Nodes.Add(node);
                }));
            else {
                _treeView.Nodes.Clear();
                foreach (var node in ranks)
                    _treeView.Nodes.Add(node);
            }

            // The combo is set back to "No Ranks Locked" with its handler detached, so no event
            // reports this reset.
            _currentLockedRank = -1;

            if (_cmbBoxLockedRanks.InvokeRequired)
                _cmbBoxLockedRanks.Invoke(new MethodInvoker(() => {
                    // Detach the handler while refilling, so that clearing the items and setting
                    // the selection do not raise LockedRankChanged for a reset the user did not
                    // make.
                    _cmbBoxLockedRanks.SelectedIndexChanged -= LockedRanks_Changed;
                    _cmbBoxLockedRanks.Items.Clear();
                    _cmbBoxLockedRanks.Items.Add("No Ranks Locked");
                    for (int j = 0; j < processes; j++)
                        _cmbBoxLockedRanks.Items.Add(j);
                    // Index 0 is the "No Ranks Locked" entry, so the index is the rank plus one:
                    // -1 selects index 0, and rank 2 sits at index 3.
                    _cmbBoxLockedRanks.SelectedIndex = _currentLockedRank + 1;
                    _cmbBoxLockedRanks.SelectedIndexChanged += LockedRanks_Changed;
                }));
            else {
                // Detach the handler while refilling, so that clearing the items and setting the
                // selection do not raise LockedRankChanged for a reset the user did not make.
                _cmbBoxLockedRanks.SelectedIndexChanged -= LockedRanks_Changed;
                _cmbBoxLockedRanks.Items.Clear();
                _cmbBoxLockedRanks.Items.Add("No Ranks Locked");
                for (int j = 0; j < processes; j++)
                    _cmbBoxLockedRanks.Items.Add(j);
                _cmbBoxLockedRanks.SelectedIndex = _currentLockedRank + 1;
                _cmbBoxLockedRanks.SelectedIndexChanged += LockedRanks_Changed;
            }
        }

        /// <summary>
        ///     Method called by the Debugger to add the rank to pids when the
        ///     interleaving is extended.
        /// </summary>
        /// <param name="rankToPid">The mapping of ranks to pids</param>
        public void SetRankToPid(Dictionary<int, int> rankToPid) {
            if (_cmbBoxLockedRanks.InvokeRequired)
                _cmbBoxLockedRanks.Invoke(new MethodInvoker(() => {
                    // Root node i is rank i because ranks were added in order. A rank with no pid
                    // entry throws KeyNotFoundException, which is swallowed so that rank keeps its
                    // old label.
                    for (int i = 0; i < _treeView.Nodes.Count; i++)
                        try {
                            _treeView.Nodes[i].Text = "Rank " + i + " (pid " + rankToPid[i] + ")";
                        }
                        catch { }
                }));
            else {
                // Root node i is rank i because ranks were added in order. A rank with no pid
                // entry throws KeyNotFoundException, which is swallowed so that rank keeps its old
                // label.
                for (int i = 0; i < _treeView.Nodes.Count; i++)
                    try {
                        _treeView.Nodes[i].Text = "Rank " + i + " (pid " + rankToPid[i] + ")";
                    }
                    catch { }
            }
        }

        /// <summary>
        ///     Method called by the Debugger to set the current transition.  Will recolor
        ///     all previous transitions to diffuse the difference between past and present.
        /// </summary>
        /// <param name="transition">Current transition</param>
        public void SetTransition(Envelope transition) {
            // Invoke used as this could be called from a non UI thread
            if (_treeView.InvokeRequired)
                _treeView.Invoke(new MethodInvoker(() => {
                    if (_currentNode != null) {
                        _currentNode.ForeColor = Color.Gray;
                    }

                    // Nodes are matched by reference to the same Envelope. If none matches, the
                    // previous node stays grey and remains _currentNode.
                    TreeNode currRank = _treeView.Nodes[transition.Rank];
                    foreach (TreeNode node in currRank.Nodes)
                        if (node.Tag == transition) {
                            node.ForeColor = Color.Blue;
                            _currentNode = node;

                            // Only allow a next transition press if there is one
                            if (node.Tag as Envelope == _lastTransition)
                                _btnNextTransition.Enabled = false;
                            else
                                _btnNextTransition.Enabled = true;

                            break;
                        }
                }));
            else {
                if (_currentNode != null) {
                    _currentNode.ForeColor = Color.Gray;
                }

                // Nodes are matched by reference to the same Envelope. If none matches, the
                // previous node stays grey and remains _currentNode.
                TreeNode currRank = _treeView.Nodes[transition.Rank];
                foreach (TreeNode node in currRank.Nodes)
                    if (node.Tag == transition) {
                        node.ForeColor = Color.Blue;
                        _currentNode = node;

                        // Only allow a next transition press if there is one
                        if (node.Tag as Envelope == _lastTransition)
                            _btnNextTransition.Enabled = false;
                        else
                            _btnNextTransition.Enabled = true;

                        break;
                    }
            }
        }

        /// <summary>
        ///     The 'Next Transition' button event handler.  Notifying the Debugger that
        ///     the user is ready to move on to the next transition.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">contains information about the event</param>
        private void NextTransition_Click(object sender, EventArgs e) {
            if (NextTransitionClick != null)
                NextTransitionClick(sender, e);
        }

        /// <summary>
        ///     The locked rank changed event handler.  Notifies the Debugger that 
        ///     there has been a change in ranks so that it may in turn notify the user
        ///     via the various debug engines.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">Contains the new locked rank</param>
        private void LockedRanks_Changed(object sender, EventArgs e) {
            // Turns the combo index back into a rank, and raises the event only when the rank
            // actually changed.
            if (_cmbBoxLockedRanks.SelectedIndex - 1 != _currentLockedRank) {
                _currentLockedRank = _cmbBoxLockedRanks.SelectedIndex - 1;

                if (LockedRankChanged != null)
                    LockedRankChanged(sender, new LockedRankChangedEventArgs(_currentLockedRank));
            }
        }

        /// <summary>
        ///     TreeView double clicked event handler.  Notifies the Debugger that the 
        ///     user double clicked a node in the treeview.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">contains information about the event</param>
        private void TreeView_DoubleClicked(object sender, EventArgs e) {
            // The sender is the TreeView itself. The clicked item is its SelectedNode, which is
            // null when nothing is selected.
            TreeView treeView = sender as TreeView;
            if (treeView == null || treeView.SelectedNode == null)
                return;

            Envelope transition = treeView.SelectedNode.Tag as Envelope;
            // Rank header nodes carry no Tag, so double-clicking them is ignored.
            if (transition == null)
                return;

            if (TransitionClicked != null)
                TransitionClicked(sender, new TransitionClickedEventArgs(transition));
        }
    }
}
