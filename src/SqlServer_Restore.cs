/*
 * Lists the backup files that SQL Server's msdb history records for the IEDP database, and lets
 * the user delete one of them or restore IEDP from it. The constructor reads the connection string
 * from the shared data provider and fills the list at once. Each action opens its own connection
 * and switches database with a "use" statement. It sends any error text to ShowError, which shows
 * a modal FeedBackFailed dialog, and it closes the connection before returning. Delete clears the
 * msdb history rows and the file on disk inside one transaction. Restore refuses to run while any
 * session reports IEDP as its database, and it exits the application after it succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;

using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;

namespace PeldaLin.IEDP.BackUpWorkControl
{
    [PlugRedenType(BaseClasses.PlugRedenType.Redened)]
    public class SqlServer_Restore : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private ListView listVBack;
        private Button btnDelBack;
        private Button btnRestor;
        private Button btnCancel;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        /// <summary>
        /// Set once in the constructor and read by InitBacksets, btnDelBack_Click and
        /// btnRestor_Click, which each open a new connection from it.
        /// </summary>
        private string conncstring = string.Empty;

        public SqlServer_Restore()
        {
            InitializeComponent();
            // InitBacksets runs inside the constructor, so the query and any error dialog happen
            // before the form is first shown.
            conncstring = Singleton<DataProviderService>.Instance.GetConnectionString(); InitBacksets();
        }

        private void btnDelBack_Click(object sender, EventArgs e)
        {
            // listVBack has MultiSelect turned off, so SelectedItems[0] later is the single row
            // the user chose.
            if (listVBack.SelectedItems.Count == 0)
            {
                MessageBox.Show("请选择一个数据备份进行删除！ ", "数据库还原", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("您确定是否删除选择的备份？", "数据恢复", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }

            SqlConnection cn = new SqlConnection(conncstring);
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message); return;
            }
            SqlCommand command = new SqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            // Switches this session to msdb so that the unqualified backup and restore history
            // table names below resolve there.
            command.CommandText = "use msdb";
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                ShowError(exc.Message); if (cn != null) { cn.Close(); } return;
            }
            // Column 1 holds physical_device_name as filled by InitBacksets, the backup file path;
            // the same text finds the msdb rows and the file on disk.
            string deletefn = listVBack.SelectedItems[0].SubItems[1].Text;
            // Added once and reused by every statement in the transaction below, since only
            // CommandText changes between them.
            command.Parameters.AddWithValue("@devname", deletefn);

            //通过事务成批更改和删除数据
            SqlTransaction tran = cn.BeginTransaction();
            command.Transaction = tran;
            try
            {
                // Each subquery reaches the backup sets through backupmediafamily by device name,
                // so that table must still hold its rows until every dependent history table is
                // cleared; this is why it is deleted near the end.
                command.CommandText = "DELETE FROM restorefilegroup WHERE restore_history_id IN ( SELECT  restore_history_id FROM restorehistory WHERE backup_set_id IN (SELECT backup_set_id FROM backupset WHERE media_set_id IN(SELECT media_set_id FROM backupmediafamily WHERE physical_device_name =   @devname)))";
                command.ExecuteNonQuery();
                command.CommandText = "DELETE FROM restorefile WHERE restore_history_id IN (SELECT  restore_history_id FROM restorehistory WHERE backup_set_id IN (SELECT backup_set_id FROM backupset WHERE media_set_id IN(SELECT media_set_id FROM backupmediafamily WHERE physical_device_name =@devname)))";
                command.ExecuteNonQuery();
                command.CommandText = "DELETE FROM restorehistory WHERE backup_set_id IN(SELECT  backup_set_id FROM backupset WHERE  media_set_id IN (SELECT media_set_id FROM backupmediafamily WHERE physical_device_name = @devname))";
                command.ExecuteNonQuery();
                command.CommandText = "DELETE FROM backupfile WHERE backup_set_id IN (SELECT backup_set_id FROM backupset WHERE  media_set_id IN (SELECT media_set_id FROM backupmediafamily WHERE physical_device_name = @devname))";
                command.ExecuteNonQuery();
                command.CommandText = "DELETE  FROM backupset WHERE media_set_id IN (SELECT media_set_id FROM backupmediafamily WHERE physical_device_name = @devname)";
                command.ExecuteNonQuery();
                command.CommandText = "DELETE  FROM backupmediafamily WHERE physical_device_name = @devname";
                command.ExecuteNonQuery();
                // Removes every media set that no backupset refers to any more, not only the media
                // set of the chosen file. This includes sets left orphaned earlier.
                command.CommandText = "DELETE FROM backupmediaset WHERE media_set_id NOT IN(SELECT media_set_id FROM backupset)";
                command.ExecuteNonQuery();

                // The file is deleted before the commit, so that if File.Delete throws, the
                // history is rolled back and the backup stays listed.
                File.Delete(deletefn);
                tran.Commit();
                // The list row is removed only after Commit succeeds, so a failed delete leaves
                // the row on screen.
                listVBack.Items.Remove(listVBack.SelectedItems[0]);
                MessageBox.Show("所选的备份已经被删除！", "数据恢复", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exd)
            {
                ShowError(exd.Message);
                // SqlTransaction.Connection becomes null once the transaction has been committed
                // or rolled back. If Commit succeeded and a later line threw, this skips a second
                // rollback.
                if (tran.Connection != null) { tran.Rollback(); }
            }
            if (cn != null) { cn.Close(); }
        }

        /// <summary>
        /// Rebuilds listVBack from scratch: one row per backup file of IEDP, showing the finish
        /// time first and the file path second.
        /// </summary>
        private void InitBacksets()
        {
            listVBack.Items.Clear();
            SqlConnection cn = new SqlConnection(conncstring);
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message); return;
            }
            SqlCommand command = new SqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            command.CommandText = "use msdb";
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                ShowError(exc.Message); if (cn != null) { cn.Close(); } return;
            }
            // Joins each media family to its backup sets on media_set_id and keeps only sets whose
            // database_name is IEDP. A media set spread over two files yields two rows.
            command.CommandText = "SELECT physical_device_name, backup_finish_date FROM backupmediafamily,backupset  WHERE backupmediafamily.media_set_id=backupset.media_set_id and database_name='IEDP'";
            SqlDataAdapter sda = new SqlDataAdapter(command);
            DataSet dset = new DataSet();
            try
            {
                command.ExecuteNonQuery();
                sda.Fill(dset);
            }
            catch (Exception exc)
            {
                ShowError(exc.Message); if (cn != null) { cn.Close(); } return;
            }
            // Fill with a single SELECT creates one table. An empty result leaves the list empty,
            // with no message.
            DataTable thedt = dset.Tables[0];
            foreach (DataRow row in thedt.Rows)
            {
                DateTime bt = (DateTime)row["backup_finish_date"];
                // The finish time is formatted with the current culture's default DateTime format.
                ListViewItem lvi = new ListViewItem(bt.ToString());
                lvi.SubItems.Add(row["physical_device_name"].ToString());
                listVBack.Items.Add(lvi);
            }
            if (cn != null) { cn.Close(); }
        }

        private void btnRestor_Click(object sender, EventArgs e)
        {
            if (listVBack.SelectedItems.Count == 0)
            {
                MessageBox.Show("请选择一个数据备份还原数据库！ ", "数据库还原", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("您确定是否还原现有的数据库？", "数据恢复", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }
            SqlConnection cn = new SqlConnection(conncstring);
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message); return;
            }
            SqlCommand command = new SqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            // Moving this session to master keeps it out of IEDP, so the sp_who check below does
            // not count this connection as a user of the database it is about to restore.
            command.CommandText = "use master";
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                ShowError(exc.Message); if (cn != null) { cn.Close(); } return;
            }
            // sp_who returns one row per server session, with the database that session is using
            // in its dbname column.
            command.CommandText = "sp_who";
            SqlDataReader sqlreader = null;
            try
            {
                sqlreader = command.ExecuteReader();
            }
            catch (Exception exl)
            {
                ShowError(exl.Message); if (cn != null) { cn.Close(); } return;
            }
            while (sqlreader.Read())
            {
                // Any session whose dbname is exactly IEDP blocks the restore. This includes other
                // windows of this application that still hold a connection.
                if (sqlreader["dbname"].ToString() == "IEDP")
                {
                    MessageBox.Show("目前有用户连接到数据库，无法进行数据库还原操作。\r\n请您确认所有客户端都退出，并且关闭服务器上除数据库还原外的所有界面，再进行该操作！！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    sqlreader.Close(); if (cn != null) { cn.Close(); } return;
                }
            }
            sqlreader.Close();
            UpdateProgress.Begin(); UpdateProgress.SetMessage("正在还原数据库，请稍候。");
            string backfn = listVBack.SelectedItems[0].SubItems[1].Text;
            // RESTORE replaces IEDP with the contents of the chosen file. The path is read by the
            // SQL Server instance, not by this process.
            command.CommandText = "RESTORE DATABASE IEDP FROM  DISK=@disk ";
            command.Parameters.AddWithValue("@disk", backfn);
            bool reval = true;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex2)
            {
                UpdateProgress.End();
                ShowError(ex2.Message); reval = false;
            }
            UpdateProgress.End();
            if (cn != null) { cn.Close(); }
            // reval turns false only when the RESTORE statement threw. In that case the error
            // dialog has already been shown.
            if (reval)
            {
                MessageBox.Show("您已经成功地还原了数据库，需要重新进入系统，请按<确认>按钮退出！", "数据库还原", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The running application still holds state from before the restore, so it exits
                // and the user must start it again.
                Application.Exit();
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes. A form shown modally is not disposed on
        /// close, so it is disposed here.
        /// </summary>
        private void ShowError(string errmsg)
        {
            FeedBackFailed failedForm = new FeedBackFailed(errmsg);
            failedForm.ShowDialog();
            failedForm.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }             
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.listVBack = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.btnDelBack = new System.Windows.Forms.Button();
            this.btnRestor = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(101, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "数据库备份信息：";
            // 
            // listVBack
            // 
            this.listVBack.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listVBack.FullRowSelect = true;
            this.listVBack.Location = new System.Drawing.Point(12, 24);
            this.listVBack.MultiSelect = false;
            this.listVBack.Name = "listVBack";
            this.listVBack.Size = new System.Drawing.Size(585, 282);
            this.listVBack.TabIndex = 1;
            this.listVBack.UseCompatibleStateImageBehavior = false;
            this.listVBack.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "备份时间";
            this.columnHeader1.Width = 219;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "备份文件名";
            this.columnHeader2.Width = 316;
            // 
            // btnDelBack
            // 
            this.btnDelBack.Location = new System.Drawing.Point(14, 322);
            this.btnDelBack.Name = "btnDelBack";
            this.btnDelBack.Size = new System.Drawing.Size(75, 23);
            this.btnDelBack.TabIndex = 2;
            this.btnDelBack.Text = "删除备份";
            this.btnDelBack.UseVisualStyleBackColor = true;
            this.btnDelBack.Click += new System.EventHandler(this.btnDelBack_Click);
            // 
            // btnRestor
            // 
            this.btnRestor.Location = new System.Drawing.Point(121, 322);
            this.btnRestor.Name = "btnRestor";
            this.btnRestor.Size = new System.Drawing.Size(75, 23);
            this.btnRestor.TabIndex = 3;
            this.btnRestor.Text = "还原数据库";
            this.btnRestor.UseVisualStyleBackColor = true;
            this.btnRestor.Click += new System.EventHandler(this.btnRestor_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(522, 322);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // SqlServer_Restore
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(609, 357);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnRestor);
            this.Controls.Add(this.btnDelBack);
            this.Controls.Add(this.listVBack);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.Name = "SqlServer_Restore";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据库恢复";
            this.ResumeLayout(false);
            this.PerformLayout();

        }       
    }
}
