/*
 * A Windows Forms dialog collects a SQL Server name, a database name and an instance, checks them,
 * and hands the result to the installer through public static fields. Ticking the check box
 * validates the two text boxes, reads the server's installed instances from its remote registry
 * and locks the boxes. Picking an instance builds ServerName and enables Install. Install then
 * opens a trial connection and, only if it succeeds, sets flag to 1 and copies the names before
 * closing. Any edit to the server name clears the instance list and the check box, so these steps
 * must be repeated in order.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration.Install;
using Microsoft.Win32;

namespace ReportConfigurer
{
	/// <summary>
	/// Collects the required information for performing the installation
	/// </summary>
    public class ServerDetails : System.Windows.Forms.Form
    {
        #region Control variables
        private System.Windows.Forms.Label wclblBodyText;
        private System.Windows.Forms.Label wclblServerName;
        private System.Windows.Forms.Label wclblDatabaseName;
        private System.Windows.Forms.TextBox wctxtServerName;
        private System.Windows.Forms.TextBox wctxtDBName;
        private System.Windows.Forms.Button wcbtnInstall;
        /// <summary>
        /// These statics hand the choices to ConfigureReports.Install after Application.Run
        /// returns. ServerName already includes any instance suffix.
        /// </summary>
        public static string ServerName;
        /// <summary>
        /// ServerName is rewritten on every instance pick, but this field is set only after a
        /// successful connection check, so the two can differ while the form is open.
        /// </summary>
        public static string FinalServerName;
        public static string DatabaseName;
        /// <summary>
        /// Holds the combo text as shown, so the default instance appears here as "Default
        /// Instance", not MSSQLSERVER.
        /// </summary>
        public static string InstanceName;
        
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label wclblInstances;
        private System.Windows.Forms.ComboBox wccmbInstances;
        private System.Windows.Forms.CheckBox wcchkSelectInstance;
        private System.Windows.Forms.Button wcbtnCancel;
        #endregion

        #region Private variables
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Each new form sets it to 0, and only a successful connection check sets it to 1, so
        /// Install treats a form closed any other way (Cancel, the title bar) as a cancellation.
        /// </summary>
        public static int flag = 1;
        #endregion

        #region Constructor
        public ServerDetails()
        {
            InitializeComponent();
            flag = 0;
        }
        #endregion

        #region Dispose method
        /// <summary>
        /// The container is disposed only on an explicit Dispose, not from the finalizer path,
        /// before the base form releases its own controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Initialize Component
        /// <summary>
        /// Sets the starting state: Install and the instance combo begin disabled, and the database
        /// box is prefilled with "OnePoint", so the check box has to be used before Install can be
        /// pressed.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ServerDetails));
            this.wclblBodyText = new System.Windows.Forms.Label();
            this.wclblServerName = new System.Windows.Forms.Label();
            this.wclblDatabaseName = new System.Windows.Forms.Label();
            this.wctxtServerName = new System.Windows.Forms.TextBox();
            this.wctxtDBName = new System.Windows.Forms.TextBox();
            this.wcbtnInstall = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.wclblInstances = new System.Windows.Forms.Label();
            this.wccmbInstances = new System.Windows.Forms.ComboBox();
            this.wcchkSelectInstance = new System.Windows.Forms.CheckBox();
            this.wcbtnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.wclblBodyText.Location = new System.Drawing.Point(16, 88);
            this.wclblBodyText.Name = "wclblBodyText";
            this.wclblBodyText.Size = new System.Drawing.Size(464, 40);
            this.wclblBodyText.TabIndex = 1;
            this.wclblBodyText.Text = "Specify the Installation details for installing the Alert Tuning Reports.";           
            this.wclblServerName.Location = new System.Drawing.Point(16, 152);
            this.wclblServerName.Name = "wclblServerName";
            this.wclblServerName.Size = new System.Drawing.Size(88, 16);
            this.wclblServerName.TabIndex = 2;
            this.wclblServerName.Text = "Server Name";            
            this.wclblDatabaseName.Location = new System.Drawing.Point(16, 200);
            this.wclblDatabaseName.Name = "wclblDatabaseName";
            this.wclblDatabaseName.Size = new System.Drawing.Size(120, 23);
            this.wclblDatabaseName.TabIndex = 3;
            this.wclblDatabaseName.Text = "MOM Database Name";           
            this.wctxtServerName.Location = new System.Drawing.Point(184, 144);
            this.wctxtServerName.Name = "wctxtServerName";
            this.wctxtServerName.Size = new System.Drawing.Size(184, 20);
            this.wctxtServerName.TabIndex = 0;
            this.wctxtServerName.Text = "";
            this.wctxtServerName.TextChanged += new System.EventHandler(this.wctxtServerName_TextChanged);
            this.wctxtDBName.Location = new System.Drawing.Point(184, 192);
            this.wctxtDBName.Name = "wctxtDBName";
            this.wctxtDBName.Size = new System.Drawing.Size(184, 20);
            this.wctxtDBName.TabIndex = 1;
            this.wctxtDBName.Text = "OnePoint";
            this.wcbtnInstall.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.wcbtnInstall.Enabled = false;
            this.wcbtnInstall.Location = new System.Drawing.Point(184, 328);
            this.wcbtnInstall.Name = "wcbtnInstall";
            this.wcbtnInstall.Size = new System.Drawing.Size(75, 24);
            this.wcbtnInstall.TabIndex = 4;
            this.wcbtnInstall.Text = "Install";
            this.wcbtnInstall.Click += new System.EventHandler(this.wcbtnInstall_Click);
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(512, 72);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            this.wclblInstances.Location = new System.Drawing.Point(16, 288);
            this.wclblInstances.Name = "wclblInstances";
            this.wclblInstances.Size = new System.Drawing.Size(136, 23);
            this.wclblInstances.TabIndex = 9;
            this.wclblInstances.Text = "MOM Database Instance";
            this.wccmbInstances.AccessibleRole = System.Windows.Forms.AccessibleRole.DropList;
            this.wccmbInstances.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.wccmbInstances.Enabled = false;
            this.wccmbInstances.Location = new System.Drawing.Point(184, 280);
            this.wccmbInstances.Name = "wccmbInstances";
            this.wccmbInstances.Size = new System.Drawing.Size(184, 21);
            this.wccmbInstances.TabIndex = 3;
            this.wccmbInstances.SelectedIndexChanged += new System.EventHandler(this.wccmbInstances_SelectedIndexChanged);

            this.wcchkSelectInstance.Location = new System.Drawing.Point(184, 240);
            this.wcchkSelectInstance.Name = "wcchkSelectInstance";
            this.wcchkSelectInstance.Size = new System.Drawing.Size(120, 24);
            this.wcchkSelectInstance.TabIndex = 2;
            this.wcchkSelectInstance.Text = "Select an Instance";
            this.wcchkSelectInstance.CheckedChanged += new System.EventHandler(this.wcchkSelectInstance_CheckedChanged);
            this.wcbtnCancel.Location = new System.Drawing.Point(296, 328);
            this.wcbtnCancel.Name = "wcbtnCancel";
            this.wcbtnCancel.Size = new System.Drawing.Size(72, 23);
            this.wcbtnCancel.TabIndex = 5;
            this.wcbtnCancel.Text = "Cancel";
            this.wcbtnCancel.Click += new System.EventHandler(this.wcbtnCancel_Click);
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(496, 381);
            this.Controls.Add(this.wcbtnCancel);
            this.Controls.Add(this.wcchkSelectInstance);
            this.Controls.Add(this.wccmbInstances);
            this.Controls.Add(this.wclblInstances);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.wcbtnInstall);
            this.Controls.Add(this.wctxtDBName);
            this.Controls.Add(this.wctxtServerName);
            this.Controls.Add(this.wclblDatabaseName);
            this.Controls.Add(this.wclblServerName);
            this.Controls.Add(this.wclblBodyText);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(500, 500);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ServerDetails";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AlertTuning Reports";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        #endregion

        #region Install button
        /// <summary>
        /// Reachable only after an instance has been picked, since only that enables the button. On
        /// success it publishes the server and database names and closes the form, which ends
        /// Application.Run. On failure the form stays open for correction.
        /// </summary>
        private void wcbtnInstall_Click(object sender, System.EventArgs e)
		{
 
			// The starting value is overwritten by the probe result before it is read.
			bool toSqlServerFlag=true;
			string exceptionMessage=string.Empty;

			// ConnectToSQLServer already turns connection errors into a false result, so this try
			// only guards the message box, the field copies and Close.
			try
			{
				//Connect to the database to check existence of the database
				toSqlServerFlag=this.ConnectToSQLServer(out exceptionMessage);
				if(!toSqlServerFlag)
				{
					flag=0;
					MessageBox.Show(exceptionMessage);
					// The failure message comes from the driver exception, and the boxes are
					// unlocked so the user can correct the names without unticking the box first.
					this.wctxtServerName.ReadOnly=false;
					this.wctxtDBName.ReadOnly=false;									
				}

				if(toSqlServerFlag)
				{
					flag=1;
					// Copied only after a successful connection, so Install receives a name that
					// was verified together with DatabaseName.
					FinalServerName=ServerDetails.ServerName;
					DatabaseName=wctxtDBName.Text.Trim();
					this.Close();
 
				}
			}
			
			catch(Exception ex)
			{
				// The InstallException carries only this fixed message, not ex.Message.
				throw new InstallException("Alert Tuning Reports failed to install");
			}
		}

        /// <summary>
        /// Opens and closes a connection using Windows authentication. Returns false with the error
        /// text on any failure.
        /// </summary>
        private bool ConnectToSQLServer(out string exceptionMessage)
        {
            bool sqlFlag = true;
            exceptionMessage = string.Empty;
            System.Data.SqlClient.SqlConnection sqlConnection = null;

            try
            {
                // The builder formats the parts, so ServerName "SRV\SQL2" and database "OnePoint"
                // give "Data Source=SRV\SQL2;Initial Catalog=OnePoint;Integrated Security=True".
                System.Data.SqlClient.SqlConnectionStringBuilder connectionString = new System.Data.SqlClient.SqlConnectionStringBuilder();
                connectionString.DataSource = ServerDetails.ServerName;
                // The name is read from the text box because DatabaseName is set only after this
                // check succeeds.
                connectionString.InitialCatalog = this.wctxtDBName.Text.Trim();
                connectionString.IntegratedSecurity = true;
                sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString.ConnectionString);
                // An unreachable server, a missing database and a refused Windows login all throw
                // here and end in the catch below.
                sqlConnection.Open();
            }
            catch (Exception ex)
            {
                sqlFlag = false;
                exceptionMessage = ex.Message;
            }
            finally 
            {
                // The connection is closed on both paths, because it is only a probe.
                if (sqlConnection != null && sqlConnection.State != System.Data.ConnectionState.Closed)
                    sqlConnection.Close();

            }
            return sqlFlag;            
        }


        #endregion

        #region Check box change event
        /// <summary>
        /// "Default Instance" is the label shown in place of MSSQLSERVER and maps back to the bare
        /// server name. Other instances are appended, so "SRV" and "SQL2" give "SRV\SQL2".
        /// </summary>
        private void wccmbInstances_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Clearing the choice (an edit of the server name) leaves nothing to take.
            if (wccmbInstances.SelectedItem == null)
                return;
            // The item is the relabelled registry string, so ToString gives the display text.
            InstanceName = wccmbInstances.SelectedItem.ToString();
            this.wcbtnInstall.Enabled = true;

            if (!InstanceName.Equals("Default Instance"))
                ServerName = wctxtServerName.Text.Trim() + "\\" + InstanceName;
            else
                ServerName = wctxtServerName.Text.Trim();
                        
        }

        /// <summary>
        /// When checked, this validates the inputs and reads the instance list from the server's
        /// registry. Setting Checked to false inside re-enters this handler through the unchecked
        /// branch.
        /// </summary>
        private void wcchkSelectInstance_CheckedChanged(object sender, System.EventArgs e)
		{
            // Stays true only if every check passes, and each failed check shows its own message,
            // so an empty server and an empty database give two message boxes.
            bool Validationflag = true;
            char[] serverNameCharacters;
          
			try
			{
                if (wcchkSelectInstance.Checked)
                {

                    if (wctxtServerName.Text.Trim().Equals(string.Empty))
                    {
                        Validationflag = false;
                        MessageBox.Show("Please enter the server name.", "Message");
                        // Unticking here runs this handler again through the unchecked branch
                        // before this run continues to the next check.
                        wcchkSelectInstance.Checked = false;
                    }
                    if (wctxtDBName.Text.Trim().Equals(string.Empty))
                    {
                        Validationflag = false;
                        MessageBox.Show("Please enter the database name.", "Message");
                        wcchkSelectInstance.Checked = false;
                    }

                    // A backslash is rejected because the instance is chosen from the list and
                    // appended later.
                    serverNameCharacters = wctxtServerName.Text.ToCharArray();
                    // The raw text is scanned, so "SRV\SQL2" is rejected with the named-instance
                    // message even when the other checks passed.
                    for (int i = 0; i < serverNameCharacters.Length; i++)
                    {
                        if (serverNameCharacters[i].ToString().Equals("\\"))
                        {
                            Validationflag = false;
                            MessageBox.Show("Please do not enter the named instance with the server name.");
                            wcchkSelectInstance.Checked = false;
                            break;
                        }
                    }
                    if (Validationflag)
                    {
                        try
                        {
                            // The registry is opened on the machine named in the box, so an
                            // unknown or unreachable host throws here and falls to the "Server not
                            // found." catch.
                            RegistryKey remoteKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, wctxtServerName.Text.Trim());
                            // If this key is missing, regKey is null and the GetValue call throws,
                            // which also ends in the "Server not found." message.
                            RegistryKey regKey = remoteKey.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server", true);
                            // InstalledInstances is a multi-string value, read here as a string
                            // array.
                            string[] instances = (string[])regKey.GetValue("InstalledInstances");

                            for (int i = 0; i < instances.Length; i++)
                            {
                                // Only the first MSSQLSERVER entry is relabelled.
                                if (instances[i].Equals("MSSQLSERVER"))
                                {
                                    instances[i] = "Default Instance";
                                    break;
                                }
                            }


                            // The list is cleared first so that ticking the box again does not add
                            // the same instances twice.
                            wccmbInstances.Items.Clear();
                            foreach (string item in instances)
                                wccmbInstances.Items.Add(item);
                            regKey.Close();
                            remoteKey.Close();

                        }
                        catch (Exception ex)
                        {
                            // Any failure to reach the server or read the key ends up here.
                            // Clearing the server name also fires TextChanged, which unchecks the
                            // box.
                            Validationflag = false;
                            MessageBox.Show("Server not found.", "Message");
                            this.wctxtServerName .Text = string.Empty ;
                            // Clearing the server text just above has already fired TextChanged,
                            // which empties the list and unticks the box.
                            this.wccmbInstances.SelectedItem = string.Empty;
                            wccmbInstances.Enabled = false;
                        }
                    }
                    // The boxes are locked so the instance list stays matched to the server it was
                    // read from; unticking the box unlocks them.
                    if (Validationflag)
                    {
                        this.wctxtServerName.ReadOnly = true;
                        this.wctxtDBName.ReadOnly = true;
                        wccmbInstances.Enabled = true;
                    }
                }
                else if (!wcchkSelectInstance.Checked)
                {
                    // Unchecking resets the form, and Install stays disabled until a new instance
                    // is picked.
                    this.wctxtServerName.ReadOnly = false;
                    this.wctxtDBName.ReadOnly = false;
                    // Clearing the selection and the items fires SelectedIndexChanged with no
                    // item, which returns at once.
                    this.wccmbInstances.SelectedItem = string.Empty;
                    this.wccmbInstances.Items.Clear();
                    this.wcbtnInstall.Enabled = false;
                }

			}
			catch(Exception ex)
			{
				// Closing here leaves flag at the 0 set by the constructor, so Install treats a
				// failure in this handler as a cancellation.
				this.Close();
			}
			
		}
        #endregion

        #region Server Name text box change event
        /// <summary>
        /// Any edit to the server name invalidates the current instance choice.
        /// </summary>
        private void wctxtServerName_TextChanged(object sender, System.EventArgs e)
		{
			try
			{
                // Clearing the selection first makes SelectedIndexChanged see a null item and
                // return, and unticking the box then runs the unchecked branch, which unlocks the
                // boxes; if the box is already unticked, no CheckedChanged event fires.
                this.wccmbInstances.SelectedItem = null;
                this.wccmbInstances.Items.Clear();
                this.wcchkSelectInstance.Checked = false;
                this.wccmbInstances.Enabled = false;
                this.wcbtnInstall.Enabled = false;
			}
			catch(Exception ex)
			{
			}

		}
        #endregion

        #region Cancel button
        private void wcbtnCancel_Click(object sender, System.EventArgs e)
        {
            // The question shows only Yes and No buttons, so closing it from its title bar counts
            // as No and leaves the dialog open.
            DialogResult result = MessageBox.Show("Cancelling the Installation?", "Alert Tuning Reports", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Only a Yes answer sets flag to 0. No leaves the form open.
            if (result == DialogResult.Yes)
            {
                flag = 0;
                this.Close();
            }
        }
        #endregion
    }
}
