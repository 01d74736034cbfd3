/*
 * Always-on-top progress window for a running task that shows a caption, the current function,
 * step number and percentage, elapsed time and a Stop Task link. Callers set the public properties
 * and then call RefreshIndicatorWindow, which redraws through UpdateDisplay on the form's own
 * thread. A one-second Forms timer started in the constructor counts elapsed time until
 * FormClosing stops it and FormClosed disposes it. PositionWindowRelativeToOtherIndicatorWindows
 * stacks the form above other indicator and task-running windows at the right edge of the primary
 * screen.
 */
using System;
using System.Drawing;
using System.Windows.Automation;
using System.Windows.Forms;
using AutoMate.Utilities.v11;
using AutoMate.Logging;

namespace AutoMate.TaskCLIRuntime.UI
{
    public class RunningTaskIndicatorWindow : Form
    {
        #region Private members

        /// <summary>
        /// Product name put into the caption and title format strings, chosen in the constructor
        /// from InfoManager.IsBPA.
        /// </summary>
        private string AutoMateProductName;
        private string CaptionText;
        private string StepProgressText;
        private string TimeElapsedText;

        private Timer timeElapsedTimer;
        /// <summary>
        /// Count of timer ticks since construction, one per second, turned into h:mm:ss by
        /// OnTimeElapsed.
        /// </summary>
        private int secondsElapsed;

        #endregion
        #region Public properties

        public string MainTaskName { get; set; }
        /// <summary>
        /// Only the Stop Task link sets this to true and nothing here resets it, so it stays true
        /// once clicked and the owner has to poll it.
        /// </summary>
        public bool StopRequested { get; private set; }
        public string TaskName { get; set; }
        public string FunctionName { get; set; }
        public int CurrentStepNumber { get; set; }
        public int CurrentStepProgress { get; set; }
        /// <summary>
        /// When true, DisplayForm leaves Location as it is; when false it moves the form to the
        /// bottom-right corner.
        /// </summary>
        public bool AutoPosition { get; set; }

        public bool ShowStopTask
        {
            get { return StopTaskLabel.Visible; }
            set { StopTaskLabel.Visible = value; }
        }

        public bool AlwaysOnTop
        {
            get { return this.TopMost; }
            set { this.TopMost = value; }
        }

        public bool ShowTitleBar
        {
            // Only FixedSingle counts as a title bar; any other border style reads as false.
            get { return (this.FormBorderStyle == FormBorderStyle.FixedSingle); }
            set
            {
                if (value)
                    this.FormBorderStyle = FormBorderStyle.FixedSingle;
                else
                    this.FormBorderStyle = FormBorderStyle.None;
            }
        }

        public bool UseTransparency
        {
            // Any opacity other than 1 reads as transparent, not only the 0.92 this setter uses.
            get { return (this.Opacity != 1); }
            set
            {
                if (value)
                    this.Opacity = 0.92d;
                else
                    this.Opacity = 1d;
            }
        }
        #endregion

        #region Constructors / deconstructors

        public RunningTaskIndicatorWindow()
        {
            InitializeComponent();

            //fix self drawing colors
            DescriptionLabel.BackColor = Color.Transparent;
            TaskNameLabel.BackColor = Color.Transparent;
            FunctionNameLabel.BackColor = Color.Transparent;
            StepProgressLabel.BackColor = Color.Transparent;
            TimeElapsedLabel.BackColor = Color.Transparent;
            StopTaskLabel.BackColor = Color.Transparent;

            if (InfoManager.IsBPA)
                AutoMateProductName = "Automate Enterprise 2022";
            else
                AutoMateProductName = "Automate 2022";

            //set defaults
            AutoPosition = true;

            StopRequested = false;
            TaskName = "-";
            FunctionName = "-";
            this.MainTaskName = string.Empty;
            CaptionText = String.Format(RunningTaskIndicatorWindowStrings.CAPTIONTEXT_STARTING, AutoMateProductName);
            StepProgressText = RunningTaskIndicatorWindowStrings.STEPPROGRESS_STARTING;
            TimeElapsedText = String.Format(RunningTaskIndicatorWindowStrings.TIMEELAPSED, "0:00:00");

            secondsElapsed = 0;

            //start timer which is watching for the time elapsed while running the task.
            timeElapsedTimer = new Timer();
            timeElapsedTimer.Interval = 1000; // 1 second
            timeElapsedTimer.Tick += OnTimeElapsed;
            // The timer starts here rather than in DisplayForm, so elapsed time counts from
            // construction; as a Forms timer it ticks on the UI thread.
            timeElapsedTimer.Start();

            CurrentStepNumber = 0;
            CurrentStepProgress = 0;
            UpdateDisplay();
        }

        #endregion

        #region Public methods

        public void DisplayForm()
        {
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            //unless positioned automatically, move to the bottom right corner.
            if (!this.AutoPosition)
            {
                // StartPosition is Manual, so the Location set here before Show is where the form
                // appears.
                int x = Screen.PrimaryScreen.WorkingArea.Width - this.Size.Width;
                int y = Screen.PrimaryScreen.WorkingArea.Height - this.Size.Height;
                this.Location = new Point(x, y);
            }
            this.Show();
        }

        /// <summary>
        /// Only sets Location, at the right edge and just above the highest indicator or
        /// task-running window found; it does not show the form.
        /// </summary>
        public void PositionWindowRelativeToOtherIndicatorWindows()
        {
            //set to bottom right
            int x = Screen.PrimaryScreen.WorkingArea.Width - this.Size.Width;
            // y starts at the full working-area height, not minus the form height, so with no
            // other windows the later subtraction puts the form at the bottom; a 1040-pixel
            // working area and a 190-pixel form give y = 850.
            int y = Screen.PrimaryScreen.WorkingArea.Height;

            int lowestIndicatorWindowTop = y;
            //cycle through each window and check the top of each one found.
            try
            {
                AutomationElement root = AutomationElement.RootElement;
                AutomationElementCollection elementCollection =
                   root.FindAll(TreeScope.Children, Condition.TrueCondition);
                // Top-level UI Automation elements whose name matches this form's AccessibleName,
                // ignoring case, count as indicator windows, and the smallest Top wins.
                foreach (AutomationElement ae in elementCollection)
                {
                    if (String.Compare(ae.Current.Name, "AutoMateRunningTaskIndicatorWindow", true) == 0)
                        if (ae.Current.BoundingRectangle.Top < lowestIndicatorWindowTop)
                            lowestIndicatorWindowTop = (int)ae.Current.BoundingRectangle.Top;
                }
            }
            catch (Exception ex)
            {
                // UI Automation failures are logged and positioning goes on with whatever was
                // found so far.
                ApplicationDebugLog.Write(ex.Message + " --- " + ex.StackTrace, EntrySeverity.Error);
            }

            #region CheckForTaskThreadDialogs

            //Also look for task thread dialogs.
            System.Collections.Generic.List<IntPtr> windows = WindowEnumerator.FindAllWindows();
            // Native windows of class TfrmTaskRunningAM are stacked against too; this loop sits
            // outside the try, so its errors reach the caller.
            foreach (IntPtr window in windows)
            {
                string className = WindowEnumerator.GetWindowClassName(window);
                if (className == "TfrmTaskRunningAM")
                {
                    if (WindowEnumerator.GetWindowRect(window, out WindowEnumerator.RECT rect)) {
                        if (rect.Top < lowestIndicatorWindowTop)
                            lowestIndicatorWindowTop = rect.Top;
                    }

                }
            }

            #endregion

            //check to see if the new position will fit
            y = lowestIndicatorWindowTop - this.Size.Height;
            // When the stack would pass the top, the form wraps to the bottom and overlaps: a
            // highest top of 150 with a 190-pixel form gives y = -40, reset to 850 in a 1040-pixel
            // working area, while a top of 850 gives 660.
            if (y <= 0)
                y = Screen.PrimaryScreen.WorkingArea.Height - this.Size.Height; //start back on the right, bottom.
            this.Location = new Point(x, y);
        }

        public void RefreshIndicatorWindow()
        {
            //check for invoke required
            if (DescriptionLabel.InvokeRequired)
            {
                // BeginInvoke queues UpdateDisplay on the form's thread and returns without
                // waiting, so the labels may change after this call returns; DoEvents then pumps
                // messages on the calling thread.
                BeginInvoke(new RefreshIndicatorWindowCallback(delegate () { UpdateDisplay(); }));
                Application.DoEvents();
            }
            else
                UpdateDisplay();
        }

        #endregion

        #region Private methods

        private void UpdateDisplay()
        {
            //update strings
            this.Text = String.Format(RunningTaskIndicatorWindowStrings.FORMTITLE, AutoMateProductName);
            // The caption switches to the running text once MainTaskName is non-empty and keeps
            // the last running text if it is later cleared.
            if (!string.IsNullOrEmpty(this.MainTaskName))
                CaptionText = String.Format(RunningTaskIndicatorWindowStrings.CAPTIONTEXT_RUNNING, this.AutoMateProductName, this.MainTaskName);
            DescriptionLabel.Text = CaptionText;
            // TaskNameLabel is hidden in the designer, so TaskName is set here but not seen while
            // it stays hidden.
            TaskNameLabel.Text = TaskName;
            FunctionNameLabel.Text = String.Format(RunningTaskIndicatorWindowStrings.FUNCTION_NAME, FunctionName);
            StepProgressText = String.Format(RunningTaskIndicatorWindowStrings.STEPPROGRESS_RUNNING, CurrentStepNumber, CurrentStepProgress);
            StepProgressLabel.Text = StepProgressText;
            // CurrentStepProgress must stay within the bar's Minimum to Maximum, 0 to 100 by
            // default, or setting Value throws ArgumentOutOfRangeException.
            StepProgressBar.Value = CurrentStepProgress;
        }

        #endregion

        #region Event handlers

        private void lnkStopTask_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Only records the request; nothing here stops the task or closes the form.
            StopRequested = true;
        }

        private void OnTimeElapsed(object sender, EventArgs e)
        {
            // Update time elapsed while running (UI)
            TimeSpan time = TimeSpan.FromSeconds(++secondsElapsed);
            // TotalHours keeps the hours from wrapping at a day: 3725 ticks give 1:02:05 and 90000
            // give 25:00:00.
            TimeElapsedText = string.Format("{0}:{1:mm}:{1:ss}", (int)time.TotalHours, time);
            TimeElapsedLabel.Text = String.Format(RunningTaskIndicatorWindowStrings.TIMEELAPSED, TimeElapsedText);
        }

        private void RunningTaskIndicatorWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop timer to prevent further events being processed later while form is being disposed.
            if (timeElapsedTimer != null)
            {
                timeElapsedTimer.Stop();
                timeElapsedTimer.Tick -= OnTimeElapsed;
            }
        }

        private void RunningTaskIndicatorWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Dispose of timer instance when the form closed.
            if (timeElapsedTimer != null)
            {
                timeElapsedTimer.Dispose();
                timeElapsedTimer = null;
            }
        }

        #endregion

        private delegate void RefreshIndicatorWindowCallback();

        #region Generated form code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so only base.Dispose does work;
            // the timer is released in FormClosed instead.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TaskNameLabel = new System.Windows.Forms.Label();
            this.StepProgressLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.StepProgressBar = new System.Windows.Forms.ProgressBar();
            this.StopTaskLabel = new System.Windows.Forms.LinkLabel();
            this.FunctionNameLabel = new System.Windows.Forms.Label();
            this.TimeElapsedLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TaskNameLabel
            // 
            this.TaskNameLabel.AutoEllipsis = true;
            this.TaskNameLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.TaskNameLabel.ForeColor = System.Drawing.Color.White;
            this.TaskNameLabel.Location = new System.Drawing.Point(12, 50);
            this.TaskNameLabel.Name = "TaskNameLabel";
            this.TaskNameLabel.Size = new System.Drawing.Size(253, 17);
            this.TaskNameLabel.TabIndex = 0;
            this.TaskNameLabel.Text = "Task Name";
            this.TaskNameLabel.Visible = false;
            // 
            // StepProgressLabel
            // 
            this.StepProgressLabel.AutoEllipsis = true;
            this.StepProgressLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.StepProgressLabel.ForeColor = System.Drawing.Color.White;
            this.StepProgressLabel.Location = new System.Drawing.Point(12, 84);
            this.StepProgressLabel.Name = "StepProgressLabel";
            this.StepProgressLabel.Size = new System.Drawing.Size(253, 24);
            this.StepProgressLabel.TabIndex = 1;
            this.StepProgressLabel.Text = "Step # (y %)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 195);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(94, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "Step progress:";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.AutoEllipsis = true;
            this.DescriptionLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.DescriptionLabel.ForeColor = System.Drawing.Color.White;
            this.DescriptionLabel.Location = new System.Drawing.Point(12, 9);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(253, 41);
            this.DescriptionLabel.TabIndex = 4;
            this.DescriptionLabel.Text = "Line 1\r\nLine 2";
            // 
            // StepProgressBar
            // 
            this.StepProgressBar.Location = new System.Drawing.Point(15, 105);
            this.StepProgressBar.Name = "StepProgressBar";
            this.StepProgressBar.Size = new System.Drawing.Size(249, 19);
            this.StepProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.StepProgressBar.TabIndex = 5;
            // 
            // StopTaskLabel
            // 
            this.StopTaskLabel.ActiveLinkColor = System.Drawing.Color.WhiteSmoke;
            this.StopTaskLabel.AutoSize = true;
            this.StopTaskLabel.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StopTaskLabel.LinkColor = System.Drawing.Color.White;
            this.StopTaskLabel.Location = new System.Drawing.Point(205, 134);
            this.StopTaskLabel.Name = "StopTaskLabel";
            this.StopTaskLabel.Size = new System.Drawing.Size(64, 17);
            this.StopTaskLabel.TabIndex = 6;
            this.StopTaskLabel.TabStop = true;
            this.StopTaskLabel.Text = "Stop Task";
            this.StopTaskLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.StopTaskLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkStopTask_LinkClicked);
            // 
            // FunctionNameLabel
            // 
            this.FunctionNameLabel.AutoEllipsis = true;
            this.FunctionNameLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.FunctionNameLabel.ForeColor = System.Drawing.Color.White;
            this.FunctionNameLabel.Location = new System.Drawing.Point(12, 67);
            this.FunctionNameLabel.Name = "FunctionNameLabel";
            this.FunctionNameLabel.Size = new System.Drawing.Size(253, 17);
            this.FunctionNameLabel.TabIndex = 7;
            this.FunctionNameLabel.Text = "Function Name";
            // 
            // TimeElapsedLabel
            // 
            this.TimeElapsedLabel.AutoEllipsis = true;
            this.TimeElapsedLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            this.TimeElapsedLabel.ForeColor = System.Drawing.Color.White;
            this.TimeElapsedLabel.Location = new System.Drawing.Point(12, 134);
            this.TimeElapsedLabel.Name = "TimeElapsedLabel";
            this.TimeElapsedLabel.Size = new System.Drawing.Size(187, 24);
            this.TimeElapsedLabel.TabIndex = 8;
            this.TimeElapsedLabel.Text = "Time Elapsed: 0:00:00";
            // 
            // RunningTaskIndicatorWindow
            // 
            this.AccessibleName = "AutoMateRunningTaskIndicatorWindow";
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(100)))), ((int)(((byte)(173)))));
            this.ClientSize = new System.Drawing.Size(276, 155);
            this.ControlBox = false;
            this.Controls.Add(this.TimeElapsedLabel);
            this.Controls.Add(this.FunctionNameLabel);
            this.Controls.Add(this.StopTaskLabel);
            this.Controls.Add(this.StepProgressBar);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.StepProgressLabel);
            this.Controls.Add(this.TaskNameLabel);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RunningTaskIndicatorWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RunningTaskIndicatorWindow";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RunningTaskIndicatorWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RunningTaskIndicatorWindow_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label TaskNameLabel;
        private System.Windows.Forms.Label StepProgressLabel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.ProgressBar StepProgressBar;
        /// <summary>
        /// Its LinkClicked event goes to lnkStopTask_LinkClicked, and ShowStopTask toggles its
        /// visibility.
        /// </summary>
        private System.Windows.Forms.LinkLabel StopTaskLabel;
        private System.Windows.Forms.Label FunctionNameLabel;
        private System.Windows.Forms.Label TimeElapsedLabel;

        #endregion
    }
}
