/*
 * Edits the server settings: a list of IP:port endpoints, connection limit, accept time, no-data
 * time, display language and a second HTTP port. On load, the HTTP port comes from VsSrv.ini, the
 * IP choices come from the host's DNS addresses and the language choices come from file names in
 * the language folder, and then any values in parameter.xml overwrite the defaults. Saving writes
 * the HTTP port to the INI file first and then validates with check(). On success it either
 * updates the existing parameter.xml or creates a new one. It then passes the chosen language to
 * the owning Form1 through SetString and closes. All captions and messages come from the
 * TextDisplay given to the constructor.
 */
using System.IO;
using System.Xml;
using System;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace IP_AcceptServer
{
    /// <summary>
    /// Captions are set once from the TextDisplay argument and are not refreshed when a new
    /// language is saved from this dialog.
    /// </summary>
    public class Parameter : Form
    {
        /// <summary>
        /// 書き込み用
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="iniPath"></param>
        /// <returns></returns>
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string iniPath);

        /// <summary>
        /// 読み込み用
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="def"></param>
        /// <param name="retVal"></param>
        /// <param name="size"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // In this class components stays null, so only base.Dispose does work, which also
            // disposes the child controls held in Controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds every control by hand and takes each caption from td. The window icon is the
        /// "NETWORK" resource of this type. The three numeric boxes start at 8, 10 and 120, and
        /// these remain the values when no parameter.xml exists. tbPort and tbHttpPort share the
        /// digits-only key filter and allow at most five characters.
        /// </summary>
        private void InitializeComponent(TextDisplay td)
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Parameter));
            this.button1 = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.cbLang = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.tbMaxNoDataTime = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tbMaxAcceptTime = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbSelIPPort = new System.Windows.Forms.ListBox();
            this.tbMaxConnCount = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbPort = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbSelServerIP = new System.Windows.Forms.TextBox();
            this.tbServerIP = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lbHttpPort = new System.Windows.Forms.Label();
            this.tbHttpPort = new System.Windows.Forms.TextBox();
            this.Icon = (System.Drawing.Icon)resources.GetObject("NETWORK");
            this.btCom = new System.Windows.Forms.Button();
            this.btDel = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(390, 330);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 29;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            this.button1.Text = td.ParamBtnSave;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.cbLang);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.tbMaxNoDataTime);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.tbMaxAcceptTime);
            this.panel1.Controls.Add(this.tbSelIPPort);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.tbMaxConnCount);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.tbPort);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.tbSelServerIP);
            this.panel1.Controls.Add(this.tbServerIP);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.btCom);
            this.panel1.Controls.Add(this.tbHttpPort);
            this.panel1.Controls.Add(this.lbHttpPort);
            this.panel1.Controls.Add(this.btDel);
            this.panel1.Location = new System.Drawing.Point(16, 22);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(449, 300);
            this.panel1.TabIndex = 28;
            // 
            // cbLang
            // 
            this.cbLang.FormattingEnabled = true;
            this.cbLang.Location = new System.Drawing.Point(203, 230);
            this.cbLang.Name = "cbLang";
            this.cbLang.SelectedText = td.ParamDisplayLang;
            this.cbLang.Size = new System.Drawing.Size(132, 20);
            this.cbLang.TabIndex = 26;
            // 
            // tbHttpPort
            // 
            this.tbHttpPort.Location = new System.Drawing.Point(203, 260);
            this.tbHttpPort.Name = "tbHttpPort";
            this.tbHttpPort.Size = new System.Drawing.Size(132, 20);
            this.tbHttpPort.TabIndex = 24;
            this.tbHttpPort.MaxLength = 5;
            this.tbHttpPort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox1_KeyPress);
            // 
            // label7
            // 
            this.label7.AutoSize = false;
            this.label7.Location = new System.Drawing.Point(8, 235);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(187, 12);
            this.label7.TabIndex = 25;
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.label7.Text = td.ParamDisplayLang;
            // 
            // lbHttpPort
            // 
            this.lbHttpPort.AutoSize = false;
            this.lbHttpPort.Location = new System.Drawing.Point(8, 265);
            this.lbHttpPort.Name = "lbHttpPort";
            this.lbHttpPort.Size = new System.Drawing.Size(187, 12);
            this.lbHttpPort.Text = td.Port_Dev;
            this.lbHttpPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lbHttpPort.ForeColor = System.Drawing.Color.Red;
            // 
            // tbMaxNoDataTime
            // 
            this.tbMaxNoDataTime.Location = new System.Drawing.Point(203, 197);
            this.tbMaxNoDataTime.Name = "tbMaxNoDataTime";
            this.tbMaxNoDataTime.Text = "120";
            this.tbMaxNoDataTime.Size = new System.Drawing.Size(132, 21);
            this.tbMaxNoDataTime.TabIndex = 22;
            // 
            // label5
            // 
            this.label5.AutoSize = false;
            this.label5.Location = new System.Drawing.Point(8, 201);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(187, 12);
            this.label5.TabIndex = 21;
            this.label5.Text = td.ParamNoDataConTime;
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbMaxAcceptTime
            // 
            this.tbMaxAcceptTime.Location = new System.Drawing.Point(203, 163);
            this.tbMaxAcceptTime.Name = "tbMaxAcceptTime";
            this.tbMaxAcceptTime.Text = "10";
            this.tbMaxAcceptTime.Size = new System.Drawing.Size(132, 21);
            this.tbMaxAcceptTime.TabIndex = 20;
            // 
            // label4
            // 
            this.label4.AutoSize = false;
            this.label4.Location = new System.Drawing.Point(8, 167);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(187, 12);
            this.label4.TabIndex = 19;
            this.label4.Text = td.ParamMaxAcceptTime;
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbMaxConnCount
            // 
            this.tbMaxConnCount.Location = new System.Drawing.Point(203, 131);
            this.tbMaxConnCount.Name = "tbMaxConnCount";
            this.tbMaxConnCount.Text = "8";
            this.tbMaxConnCount.Size = new System.Drawing.Size(132, 21);
            this.tbMaxConnCount.TabIndex = 18;
            // 
            // label3
            // 
            this.label3.AutoSize = false;
            this.label3.Location = new System.Drawing.Point(8, 136);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(187, 12);
            this.label3.TabIndex = 17;
            this.label3.Text = td.ParamMaxConCount;
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btDel
            // 
            this.btDel.Location = new System.Drawing.Point(360, 11);
            this.btDel.Name = "btCom";
            this.btDel.Size = new System.Drawing.Size(60, 21);
            this.btDel.TabIndex = 33;
            this.btDel.Text = td.BtnDel;
            this.btDel.Click += new System.EventHandler(this.btDel_Click);
            // 
            // tbSelIPPort
            // 
            this.tbSelIPPort.Location = new System.Drawing.Point(200, 11);
            this.tbSelIPPort.Name = "tbSelIPPort";
            this.tbSelIPPort.Size = new System.Drawing.Size(150, 60);
            this.tbSelIPPort.TabIndex = 31;
            // 
            // btCom
            // 
            this.btCom.Location = new System.Drawing.Point(310, 71);
            this.btCom.Name = "btCom";
            this.btCom.Size = new System.Drawing.Size(60, 21);
            this.btCom.TabIndex = 32;
            this.btCom.Text = td.BtnCom;
            this.btCom.Click += new System.EventHandler(this.btCom_Click);
            // 
            // tbPort
            // 
            this.tbPort.Location = new System.Drawing.Point(245, 71);
            this.tbPort.Name = "tbPort";
            this.tbPort.Size = new System.Drawing.Size(60, 21);
            this.tbPort.TabIndex = 16;
            this.tbPort.MaxLength = 5;
            this.tbPort.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox1_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = false;
            this.label2.Location = new System.Drawing.Point(183, 75);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 12);
            this.label2.TabIndex = 15;
            this.label2.Text = td.ParamPort;
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbSelServerIP
            // 
            this.tbSelServerIP.Location = new System.Drawing.Point(73, 70);
            this.tbSelServerIP.Name = "tbSelServerIP";
            this.tbSelServerIP.Size = new System.Drawing.Size(100, 21);
            this.tbSelServerIP.TabIndex = 30;
            // 
            // tbServerIP
            // 
            this.tbServerIP.Location = new System.Drawing.Point(73, 11);
            this.tbServerIP.Name = "tbServerIP";
            this.tbServerIP.Size = new System.Drawing.Size(100, 60);
            this.tbServerIP.TabIndex = 14;
            this.tbServerIP.SelectedIndexChanged += new System.EventHandler(this.tbServerIP_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = false;
            this.label1.Location = new System.Drawing.Point(0, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 60);
            this.label1.TabIndex = 13;
            this.label1.Text = td.ParamServerIP;
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Parameter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(482, 360);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.Name = "Parameter"; 
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = td.ParamFormName;
            this.Load += new System.EventHandler(this.Parameter_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.MaximizeBox = false;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;

        }
       
        private System.ComponentModel.IContainer components = null;
        private Button button1;
        private Panel panel1;
        private TextBox tbMaxNoDataTime;
        private Label label5;
        private TextBox tbMaxAcceptTime;
        private Label label4;
        private TextBox tbMaxConnCount;
        private Label label3;
        private ListBox tbSelIPPort;
        private TextBox tbPort;
        private Label label2;
        private ListBox tbServerIP;
        private Label label1;
        private Label label7;
        private TextBox tbSelServerIP;
        private ComboBox cbLang;
        private Button btCom;
        private Button btDel;
        private TextBox tbHttpPort;
        private Label lbHttpPort;
        /// <summary>
        /// Kept so that check() and btCom_Click can show messages in the same language as the
        /// captions.
        /// </summary>
        TextDisplay tdTemp;
        /// <summary>
        /// The startup folder. VsSrv.ini, parameter.xml and the language folder are all located by
        /// appending a backslash and a name to it.
        /// </summary>
        string xmlPath = Application.StartupPath;

        /// <summary>
        ///  类的构造函数，用于初始化参数对象。
        ///  通过接收控件语言作为参数，初始化控件和保存控件语言的变量。
        /// </summary>
        /// <param name="td">控件语言</param>
        public Parameter(TextDisplay td)
        {
            // The controls must exist before the Load event fires, because Parameter_Load fills
            // them.
            InitializeComponent(td);
            tdTemp = td;
        }

        /// <summary>
        /// 保存按钮点击事件的处理函数，用于保存参数设置并更新参数文件。
        /// * 首先获取界面上的参数设置，并将其保存到指定的xml文件中。
        /// * 如果文件已存在，则更新对应参数的内容；如果文件不存在，则创建一个新的xml文件并将参数写入其中。
        /// * 最后更新主界面上的语言设置，并关闭参数设置窗口。
        /// * @param sender 事件发送者
        /// * @param e 事件参数
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // The port is written before check() runs, so it is saved even when validation fails
            // and the dialog stays open. An empty box falls back to 50002, the same default that
            // loading uses.
            string fullFileName = xmlPath + "\\VsSrv.ini";
            string httpPort = tbHttpPort.Text.Trim();
            if (httpPort == "")
                httpPort = "50002";
            WritePrivateProfileString("Options", "HttpPort2", httpPort, fullFileName);

            string path = xmlPath + "\\parameter.xml";

            // An existing file is edited in place, which keeps elements this dialog does not edit,
            // such as Count and FileNumber. A new file is written with the full set of elements.
            if (File.Exists(path))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading does not fetch external resources that the document
                // refers to.
                xmlDoc.XmlResolver = null;
                if (check())
                {
                    xmlDoc.Load(path);
                    // This matches only a root element named Parameter. check() has already
                    // rejected empty values for all four edited settings, so the isNull guards
                    // below pass on this path.
                    XmlNodeList nodelist = xmlDoc.SelectNodes("Parameter");
                    foreach (XmlNode xmlNode in nodelist)
                    {
                        XmlElement xe = (XmlElement)xmlNode;
                        XmlNodeList nodelist1 = xe.ChildNodes;
                        foreach (XmlNode xmlNode1 in nodelist1)
                        {
                            // Every child of the root must be an element. A comment or text node
                            // there makes this cast throw InvalidCastException.
                            XmlElement xe2 = (XmlElement)xmlNode1;
                            switch (xe2.Name)
                            {
                                case "ServerConnCount":
                                    if (!isNull(tbMaxConnCount.Text))
                                    {
                                        xe2.InnerText = tbMaxConnCount.Text;
                                    }
                                    break; ;
                                case "MaxNoDataTime":
                                    if (!isNull(tbMaxNoDataTime.Text))
                                    {
                                        xe2.InnerText = tbMaxNoDataTime.Text;
                                    }
                                    break; ;
                                case "MaxAcceptTime":
                                    if (!isNull(tbMaxAcceptTime.Text))
                                    {
                                        xe2.InnerText = tbMaxAcceptTime.Text;
                                    }
                                    break; ;
                                case "Lang":
                                    if (!isNull(cbLang.Text))
                                    {
                                        xe2.InnerText = cbLang.Text;
                                    }
                                    break; ;
                                default:
                                    break;
                            };
                        }

                    }

                    // ServerPort entries are replaced as a whole: all are removed, then the list
                    // items are appended in order, so they end up after the other children.
                    // Removing from the last index down keeps the remaining indexes valid. A file
                    // whose root is not Parameter gives null here, and the next line throws.
                    XmlNode xmlNode2 = xmlDoc.SelectSingleNode("Parameter");
                    XmlNodeList nodelist2 = xmlNode2.SelectNodes("ServerPort");
                    for (int i = nodelist2.Count - 1; i >= 0; i--)
                    {
                        xmlNode2.RemoveChild(nodelist2[i]);
                    }
                    for (int i = 0; i < tbSelIPPort.Items.Count; i++)
                    {
                        XmlNode newnode = xmlDoc.CreateElement("ServerPort");
                        newnode.InnerText = tbSelIPPort.Items[i].ToString();
                        xmlNode2.AppendChild(newnode);
                    }

                    xmlDoc.Save(path);
                    string lang = cbLang.Text;
                    // Owner must be a Form1. Without an owner the cast yields null and SetString
                    // throws after the file has already been saved.
                    Form1 F1 = (Form1)Owner;
                    F1.SetString(lang);
                    Close();
                }
            }
            else
            {
                if (check())
                {
                    // Uses the platform default encoding, and WriteStartDocument records that
                    // encoding in the XML declaration.
                    XmlTextWriter xmlTextWriter = new XmlTextWriter(path, System.Text.Encoding.Default);
                    xmlTextWriter.Formatting = Formatting.Indented;
                    // Each nesting level is indented by seven spaces.
                    xmlTextWriter.Indentation = 7;

                    xmlTextWriter.WriteStartDocument();
                    xmlTextWriter.WriteStartElement("", "Parameter", "");

                    // Element order in a new file: each ServerPort, then ServerConnCount,
                    // MaxNoDataTime, MaxAcceptTime, Count fixed at 5, Lang, and FileNumber fixed
                    // at 0.
                    for (int i = 0; i < tbSelIPPort.Items.Count; i++)
                    {
                        xmlTextWriter.WriteStartElement("", "ServerPort", "");
                        xmlTextWriter.WriteString(tbSelIPPort.Items[i].ToString());
                        xmlTextWriter.WriteEndElement();
                    }
                    xmlTextWriter.WriteStartElement("", "ServerConnCount", "");
                    xmlTextWriter.WriteString(tbMaxConnCount.Text);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("", "MaxNoDataTime", "");
                    xmlTextWriter.WriteString(tbMaxNoDataTime.Text);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("", "MaxAcceptTime", "");
                    xmlTextWriter.WriteString(tbMaxAcceptTime.Text);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("", "Count", "");
                    xmlTextWriter.WriteString("5");
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("", "Lang", "");
                    xmlTextWriter.WriteString(cbLang.Text);
                    xmlTextWriter.WriteEndElement();

                    xmlTextWriter.WriteStartElement("", "FileNumber", "");
                    xmlTextWriter.WriteString("0");
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndElement();
                    xmlTextWriter.WriteEndDocument();
                    xmlTextWriter.Flush();
                    xmlTextWriter.Close();
                    string lang = cbLang.Text;
                    Form1 F1 = (Form1)Owner;
                    F1.SetString(lang);
                    Close();
                }
            }

        }
        /// <summary>
        /// 检查参数设置是否合法。
        /// 首先检查获取IP端口是否为空，如果为空则弹出提示框并返回false。
        /// 其次检查获取最大连接数是否为空，如果为空或大于100，则弹出提示框并返回false。
        /// 接着检查最大接受时间是否为空或大于120，如果满足条件则弹出提示框并返回false。
        /// 再检查最大数据时间是否为空或大于600，如果满足条件则弹出提示框并返回false。
        /// 最后检查语言是否为空或等于指定语言，如果满足条件则弹出提示框并返回false。
        /// 如果应该满足以上所有条件，则返回true表示参数设置合法。
        /// </summary>
        /// <returns></returns>
        private bool check()
        {
            // Rules are tested in order and only the first failure is reported and highlighted in
            // pink. Numeric fields must parse as int, be at least 1 and stay within their upper
            // bounds: connections 100, accept time 120, no-data time 600. For example, "abc", "0"
            // or "101" in the connection box fails.
            int number;
            if (tbSelIPPort.Items.Count == 0)
            {
                MessageBox.Show(tdTemp.SelIp);
                tbSelIPPort.Focus();
                tbSelIPPort.BackColor = System.Drawing.Color.Pink;
                return false;
            }
            else if (isNull(tbMaxConnCount.Text) || !int.TryParse(tbMaxConnCount.Text, out number) || number < 1 || number > 100)
            {
                tbMaxConnCount.BackColor = System.Drawing.Color.Pink;
                MessageBox.Show(tdTemp.ParamMsgMaxConnCount);
                tbMaxConnCount.Focus();
                return false;
            }
            else if (isNull(tbMaxAcceptTime.Text) || !int.TryParse(tbMaxAcceptTime.Text, out number) || number < 1 || number > 120)
            {
                tbMaxAcceptTime.BackColor = System.Drawing.Color.Pink;
                MessageBox.Show(tdTemp.ParamMsgAcceptTime);
                tbMaxAcceptTime.Focus();
                return false;
            }
            else if (isNull(tbMaxNoDataTime.Text) || !int.TryParse(tbMaxNoDataTime.Text, out number) || number < 1 || number > 600)
            {
                tbMaxNoDataTime.BackColor = System.Drawing.Color.Pink;
                MessageBox.Show(tdTemp.ParamMsgNotDataTime);
                tbMaxNoDataTime.Focus();
                return false;
            }
            else if (isNull(cbLang.Text) || cbLang.Text.Equals(tdTemp.ParamDisplayLang))
            {
                cbLang.BackColor = System.Drawing.Color.Pink;
                MessageBox.Show(tdTemp.ParamMsgSelectLang);
                cbLang.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断给定的字符串是否为空字符串或null。
        /// 如果字符串为null或者长度为0，则返回true，表示为空字符串；否则返回false。
        /// </summary>
        /// <param name="value">需要检查的字符串</param>
        /// <returns></returns>
        private bool isNull(string value)
        {
            // Only null and the exact empty string count as empty, so a box holding " " passes.
            // int.TryParse accepts surrounding whitespace, so " 8" passes check() and is stored
            // exactly as typed.
            if (value == null || value.Equals(""))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 参数设置窗口加载时执行的方法。
        /// 从配置文件中读取服务器IP、HTTP端口、语言等信息，并设置到界面上的相应控件中。
        /// 同时，检查是否存在参数配置文件，并根据文件内容设置端口、最大连接数、最大无数据时间、最大无数据时间以及语言选择等参数。
        /// </summary>
        /// <param name="sender">事件的发送者</param>
        /// <param name="e">事件的参数</param>
        private void Parameter_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder(500);

            //网卡IP登入
            sb = new StringBuilder(500);
            string strPort = "";
            string fullFileName = xmlPath + "\\VsSrv.ini";
            GetPrivateProfileString("Options", "HttpPort", "", sb, 500, fullFileName);
            strPort = sb.ToString();
            if (strPort == "")
            {
                strPort = "50001";
            }

            sb = new StringBuilder(500);
            // A missing key or file gives the empty default, which becomes 50002. Values longer
            // than the 500-character buffer are truncated.
            GetPrivateProfileString("Options", "HttpPort2", "", sb, 500, fullFileName);
            string port2 = sb.ToString();
            if (port2 == "")
                port2 = "50002";
            tbHttpPort.Text = port2;

            // The IP box is read-only for the user, so its text comes only from choosing an entry
            // in tbServerIP.
            tbSelServerIP.Enabled = false;
            tbServerIP.Items.Clear();
            string name = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(name);
            for (int i = 0; i < ipEntry.AddressList.Length; i++)
            {
                if (ipEntry.AddressList[i].ToString().Length > 15)
                {
                    continue;
                }
                tbServerIP.Items.Add(ipEntry.AddressList[i].ToString());
            }
            // The culture code is the part of the file name before the first underscore. For
            // example, ...\language\en-US_TextDisplay.xml splits on slashes to
            // en-US_TextDisplay.xml, and then on '_' to en-US. A missing language folder makes
            // GetFiles throw.
            string[] files = Directory.GetFiles(xmlPath + "\\language");
            List<string> langList = new List<string>();
            foreach (string strFile in files)
            {
                if (strFile.Contains("TextDisplay.xml"))
                {
                    string[] fileArray = strFile.Split('\\', '/');
                    string fileName = fileArray[fileArray.Length - 1];
                    string[] fileArray1 = fileName.Split('_');
                    langList.Add(fileArray1[0]);
                }
            }

            for (int i = 0; i < langList.Count; i++)
            {
                // Only these four codes produce an entry, and any other code is skipped. The entry
                // carries a suffix, such as en-US(English), and cbLang.Text is saved and passed to
                // SetString with that suffix.
                switch (langList[i])
                {
                    case "zh-CN":
                        cbLang.Items.Add(langList[i] + "(简体中文)");
                        break;
                    case "zh-TW":
                        cbLang.Items.Add(langList[i] + "(繁體中文)");
                        break;
                    case "en-US":
                        cbLang.Items.Add(langList[i] + "(English)");
                        break;
                    case "ja-JP":
                        cbLang.Items.Add(langList[i] + "(日本語)");
                        break;
                    default:
                        break;
                }
            }

            string path = xmlPath + "\\parameter.xml";

            if (File.Exists(path))
            {
                this.tbPort.Text = "";
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(path);
                XmlNodeList nodelist = xmlDoc.SelectNodes("Parameter");
                foreach (XmlNode xmlNode in nodelist)
                {
                    XmlElement xe = (XmlElement)xmlNode;
                    XmlNodeList nodelist1 = xe.ChildNodes;
                    foreach (XmlNode xmlNode1 in nodelist1)
                    {
                        XmlElement xe2 = (XmlElement)xmlNode1;
                        switch (xe2.Name)
                        {
                            case "ServerPort":
                                // Entries are added in file order, so the list shows the saved
                                // endpoints in the order they will be written back.
                                this.tbSelIPPort.Items.Add(xe2.InnerText);
                                break; ;
                            case "ServerConnCount":
                                tbMaxConnCount.Text = xe2.InnerText;
                                break; ;
                            case "MaxNoDataTime":
                                tbMaxNoDataTime.Text = xe2.InnerText;
                                break; ;
                            case "MaxAcceptTime":
                                tbMaxAcceptTime.Text = xe2.InnerText;
                                break; ;
                            case "Lang":
                                // Clearing the text first and then setting SelectedText leaves
                                // exactly the saved string in the edit portion, even when it
                                // matches none of the listed items.
                                cbLang.Text = "";
                                cbLang.SelectedText = xe2.InnerText;
                                break; ;
                            default:
                                break;
                        };
                    }

                }
            }
        }

        /// <summary>
        /// 当Server IP列表框中的选项发生变化时，将选中的Server IP显示在文本框中。
        /// </summary>
        private void tbServerIP_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Assumes an item is selected. SelectedItem is null when the selection becomes -1, and
            // ToString would then throw.
            tbSelServerIP.Text = this.tbServerIP.SelectedItem.ToString();
        }

        /// <summary>
        /// 确认按钮的点击事件处理程序。
        /// 当点击确认按钮时，首先验证选择的Server IP和端口号是否为空，如果为空则弹出提示信息并返回。
        /// 接着将选择的Server IP和端口号拼接后添加到服务器端列表中。
        /// </summary>
        /// <param name="sender">事件的发送者。</param>
        /// <param name="e">事件的参数。</param>
        private void btCom_Click(object sender, EventArgs e)
        {
            // Both an IP and a port up to 65535 are required. Nothing prevents adding the same
            // IP:port pair twice.
            if (string.IsNullOrEmpty(tbSelServerIP.Text))
            {
                MessageBox.Show(tdTemp.SelIp);
                tbSelServerIP.Focus();
                tbSelServerIP.BackColor = System.Drawing.Color.Pink;
                return;
            }
            // ushort.TryParse limits the port to 0–65535, so "70000" is rejected while "0" is
            // accepted.
            if (string.IsNullOrEmpty(tbPort.Text) || !ushort.TryParse(tbPort.Text, out _))
            {
                MessageBox.Show(tdTemp.ParamMsgPort);
                tbPort.Focus();
                tbPort.BackColor = System.Drawing.Color.Pink;
                return;
            }
            this.tbSelIPPort.Items.Add(tbSelServerIP.Text + ":" + tbPort.Text);
        }

        /// <summary>
        /// 删除按钮的点击事件处理程序。
        /// </summary>
        /// <param name="sender">触发事件的对象。</param>
        /// <param name="e">事件参数。</param>
        private void btDel_Click(object sender, EventArgs e)
        {
            // An index of -1 means nothing is selected, so the click does nothing.
            if (this.tbSelIPPort.SelectedIndex != -1)
                this.tbSelIPPort.Items.RemoveAt(tbSelIPPort.SelectedIndex);
        }

        /// <summary>
        /// 响应文本框KeyPress事件
        /// </summary>
        /// <param name="sender">触发事件的源</param>
        /// <param name="e">KeyPress事件的KeyPressEventArgs参数</param>
        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            //如果输入的不是数字键，也不是回车键、Backspace键，则取消该输入
            if (!(char.IsNumber(e.KeyChar)) && e.KeyChar != (char)13 && e.KeyChar != (char)8)
            {
                // Marking the key handled discards it, so only digits, Enter (13) and Backspace
                // (8) reach the box. char.IsNumber also passes other Unicode digits, such as
                // full-width ones, and pasted text raises no KeyPress, so neither is filtered
                // here.
                e.Handled = true;
            }
        }
    }
}
