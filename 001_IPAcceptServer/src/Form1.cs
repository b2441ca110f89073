/*
 * Starts the server when the Start menu item is clicked. It reads ports and upgrade settings from
 * VsSrv.ini, opens firewall ports, and loads parameter.xml. It then creates the working folders
 * and starts one TCP listener thread per ip:port entry in listenIP, plus two HttpListener threads
 * for upload and update. Files already sitting in the receive folders are queued into myBinList,
 * myBinListV9 and myBinListHTTP before a 50 ms timer starts working on them. Worker threads write
 * every log line through Invoke on BackGroundLog, so the UI control is only touched on its own
 * thread.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Net.Sockets;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace IP_AcceptServer
{
    /// <summary>
    /// WindowsForm 
    /// </summary>
    public partial class Form1 : Form
    {
        #region Click event
        /// <summary>
        /// The steps run in a fixed order: INI options, then the parameter file, firewall, folders,
        /// listeners, queued files and finally the timer. An exception from any Parse or Version
        /// call ends the handler where it happens, and later steps never run.
        /// </summary>
        private void StartMenuItem_Click(object sender, EventArgs e)
        {
            //listView1 clear
            listView1.Items.Clear();


            //Load the settings file
            string pathTM = xmlPath + "\\parameter.xml";
            string pathVsSrv = xmlPath + "\\VsSrv.ini";
            // Each read gets a 500-character buffer, and the same size is passed to
            // GetPrivateProfileString, which truncates longer values to fit.
            StringBuilder retVal = new StringBuilder(500);

            // Read Nginx Port config
            GetPrivateProfileString("Options", "NginxPort", "", retVal, 500, pathVsSrv);
            NginxPort = retVal.ToString();
            // The empty default means the key is absent, so port 80 is used. Unlike the other
            // keys, this default is not written back to the INI file.
            if (NginxPort == "")
            {
                NginxPort = "80";
            }
            // Int32.Parse throws on a non-numeric port, which stops the start-up at this point.
            NetFwAddPorts("Web_WELLAREN_Port", Int32.Parse(NginxPort), "TCP");

            //Read Upload Http Port config 
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "HttpPort", "", retVal, 500, pathVsSrv);
            string tmpMsgHTTP = retVal.ToString();
            // A missing HttpPort becomes 50001 and is written back, so the INI file holds the
            // value on later starts.
            if (tmpMsgHTTP == "")
            {
                tmpMsgHTTP = "50001";
                WritePrivateProfileString("Options", "HttpPort", tmpMsgHTTP, pathVsSrv);
            }
            NetFwAddPorts("Web_WELLAREN_Port", Int32.Parse(tmpMsgHTTP), "TCP");
            retVal.Remove(0, retVal.Length);
            retVal = null;

            //read FW Correction config 
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "ANALYSE_BIN", "", retVal, 500, pathVsSrv);
            string tmpAnalyseBIN = retVal.ToString();
            // ANALYSE_BIN defaults to 1 and is persisted. A non-numeric value makes
            // Convert.ToInt32 throw.
            if (tmpAnalyseBIN == "")
            {
                tmpAnalyseBIN = "1";
                analyseBIN = 1;
                WritePrivateProfileString("Options", "ANALYSE_BIN", tmpAnalyseBIN, pathVsSrv);
            }
            else
            {
                analyseBIN = Convert.ToInt32(tmpAnalyseBIN);
            }


            //Read Update Http Port config
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "HttpPort2", "", retVal, 500, pathVsSrv);
            string tmpMsgHTTP2 = retVal.ToString();
            if (tmpMsgHTTP2 == "")
            {
                tmpMsgHTTP2 = "50002";
                WritePrivateProfileString("Options", "HttpPort2", tmpMsgHTTP2, pathVsSrv);
            }
            NetFwAddPorts("Web_WELLAREN_Port", Int32.Parse(tmpMsgHTTP2), "TCP");
            retVal.Remove(0, retVal.Length);
            retVal = null;

            //Read DB server IP
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "Server", "", retVal, 500, pathVsSrv);
            ServerIP = retVal.ToString();

            //Read new upgrade IP
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "NewIP", "", retVal, 500, pathVsSrv);
            NewIP = retVal.ToString();
            // A missing NewIP becomes the literal text "null", not a null reference, and that text
            // is written to the INI file. NewDomain, NewPort and NewPortHttp below follow the same
            // pattern.
            if (NewIP == "")
            {
                NewIP = "null";
                WritePrivateProfileString("Options", "NewIP", NewIP, pathVsSrv);
            }
            //Read new upgrade Domain
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "NewDomain", "", retVal, 500, pathVsSrv);
            NewDomain = retVal.ToString();
            if (NewDomain == "")
            {
                NewDomain = "null";
                WritePrivateProfileString("Options", "NewDomain", NewDomain, pathVsSrv);
            }
            //Read new upgrade version
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "ClientVersion", "", retVal, 500, pathVsSrv);
            string tmpClientVersion = retVal.ToString();
            if (tmpClientVersion == "")
            {
                tmpClientVersion = "1.3.0.0";
                ClientVersion = new Version(tmpClientVersion);
                WritePrivateProfileString("Options", "ClientVersion", tmpClientVersion, pathVsSrv);
            }
            else
            {
                ClientVersion = new Version(tmpClientVersion);
            }

            //Read new upgrade port
            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "NewPort", "", retVal, 500, pathVsSrv);
            NewPort = retVal.ToString();
            if (NewPort == "")
            {
                NewPort = "null";
                WritePrivateProfileString("Options", "NewPort", NewPort, pathVsSrv);
            }

            retVal = new StringBuilder(500);
            GetPrivateProfileString("Options", "NewPortHttp", "", retVal, 500, pathVsSrv);
            NewPortHttp = retVal.ToString();
            if (NewPortHttp == "")
            {
                NewPortHttp = "null";
                WritePrivateProfileString("Options", "NewPortHttp", NewPortHttp, pathVsSrv);
            }


            // Without parameter.xml nothing is started: the server is stopped, a prompt is shown,
            // and the Parameter dialog opens modally for this form.
            if (!File.Exists(pathTM))
            {
                //If you do not have a file of parameters , It is detected that the subject Server is stopped and indicate that a setting file
                StopMenuItem_Click(sender, e);
                MessageBox.Show(td.ConfigParam, "prompt", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                //Call the Parameter Server settings box
                Parameter p = new Parameter(td);
                p.Owner = this;
                p.ShowDialog();
            }
            else
            {


                // Read the parameter file. Multiple Accepting Addrss 
                ReadXml(pathTM);



                // Ask the fire wall to open the server Listening port
                for (int port = 0; port < listenIP.Length; port++)
                {
                    // Each listenIP entry is split on ':' as ip:port. An entry without a colon
                    // makes ipAndPort[1] throw. Rules are named by position, for example
                    // IP_AcceptServer_WELLAREN_0 for the first entry.
                    string[] ipAndPort = listenIP[port].Split(':');
                    NetFwAddPorts("IP_AcceptServer_WELLAREN_" + port, Int32.Parse(ipAndPort[1]), "TCP");
                }



                //Write in a log that effect of "service has been activated" . 
                AddListItem d = new AddListItem(BackGroundLog);
                // The handler runs on the UI thread, so this Invoke completes synchronously before
                // start-up continues.
                this.Invoke(d, td.BackSerStart, "", "");


                // Get Bin MAX UPLOAD FILE NUMBER
                string fileNumber;
                // FileNumber must be present in parameter.xml and be numeric, or Int32.Parse
                // throws here after the firewall ports are already open.
                fileNumber = XMLClass.Read(xmlPath + "\\parameter.xml", "Parameter", "FileNumber");
                BinFileNumber = Int32.Parse(fileNumber);

                // While running, only Stop stays enabled, so Start, Parameter and Exit cannot be
                // used until the server is stopped.
                serverIsRun = true;
                ParamMenuItem.Enabled = false;
                StopMenuItem.Enabled = true;
                StartMenuItem.Enabled = false;
                ExitMenuItem.Enabled = false;


                #region  Check each path and establish 
                //Set received file paths

                filePath = xmlPath + "\\BIN\\";  // Specify the folder to store the received HTTP or TCP Normal Bin data
                // filePath, ErrPath, tempPath, textFilePath, backBinPath and logPath end in a
                // backslash, so a file name can be appended directly. The later folders such as
                // V9_Data and HTTP_Data do not, which is why the queue loops below insert "\\".
                ErrPath = xmlPath + "\\ErrRec\\";



                string tmpAlarmPath = xmlPath + "\\ALARM";
                if (!Directory.Exists(tmpAlarmPath))
                {
                    Directory.CreateDirectory(tmpAlarmPath);      //Create the folder if it does not exist
                }




                tempPath = xmlPath + "\\TEMPBIN\\";
                textFilePath = xmlPath + "\\TextRec\\";  // 

                //Set backup file path
                backBinPath = xmlPath + "\\BackBIN\\";

                //Set the log of the logfile path
                logPath = xmlPath + "\\log\\";


                // UL File Merger Forlder
                // Create folder if you do not yet exist.
                MergerPath = xmlPath + @"\MergerPath";
                if (!Directory.Exists(MergerPath))
                {
                    Directory.CreateDirectory(MergerPath);
                }

                // UL File Folders
                HttpRecieving = xmlPath + @"\HttpRecieving";
                if (!Directory.Exists(HttpRecieving))
                {
                    Directory.CreateDirectory(HttpRecieving);
                }

                HttpErrFiles = xmlPath + @"\HttpErrFiles";
                if (!Directory.Exists(HttpErrFiles))
                {
                    Directory.CreateDirectory(HttpErrFiles);
                }

                HttpRecieved = xmlPath + @"\HttpRecieved";
                if (!Directory.Exists(HttpRecieved))
                {
                    Directory.CreateDirectory(HttpRecieved);
                }

                V9_Data = xmlPath + @"\V9_Data";
                if (!Directory.Exists(V9_Data))
                {
                    Directory.CreateDirectory(V9_Data);
                }

                HTTP_Data = xmlPath + @"\HTTP_Data";
                if (!Directory.Exists(HTTP_Data))
                {
                    Directory.CreateDirectory(HTTP_Data);
                }

                //FW Folders
                HttpFirmwarePath = xmlPath + @"\HttpFirmware";
                if (!Directory.Exists(HttpFirmwarePath))
                {
                    Directory.CreateDirectory(HttpFirmwarePath);
                }
                // GetFirmware is called only after the HttpFirmware folder is sure to exist.
                GetFirmware(HttpFirmwarePath);


                // Create Folder for Receiving Paths
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);

                }

                if (!Directory.Exists(ErrPath))
                {
                    Directory.CreateDirectory(ErrPath);


                }


                //Create log path if there is no file
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                //Create temporary file path if there is no file
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                // textFile- If not  is created
                if (!Directory.Exists(textFilePath))
                {
                    Directory.CreateDirectory(textFilePath);
                }
                //firmware-If not  is created
                string firmwarePath = xmlPath + "\\firmware";
                if (!Directory.Exists(firmwarePath))
                {
                    Directory.CreateDirectory(firmwarePath);
                }
                //Create backup file path if there is no file
                if (!Directory.Exists(backBinPath))
                {
                    Directory.CreateDirectory(backBinPath);
                }
                #endregion



                #region listening thread checking 

                //Check threadlistening was released
                if (trListener != null)
                {
                    // If the last started TCP listener thread is still alive, the handler returns
                    // here. At that point the menu state, firewall and folders are already set,
                    // but no new listeners, HTTP threads or timer are created.
                    if (trListener.IsAlive == true)
                    {
                        return;
                    }
                }

                // Existing connections are dropped before the listener array is recreated.
                DisConnectAll();

                #endregion

                #region create listerner thread


                // The array has one slot per configured address. Each thread receives an IpAndPort
                // carrying its ip, port and position number. trListener ends up referencing only
                // the last thread, so the IsAlive check above tests just that one.
                listener = new TcpListener[listenIP.Length];
                for (int number = 0; number < listenIP.Length; number++)
                {
                    string[] tmpIP = listenIP[number].Split(':');
                    IpAndPort hostIPAndLocalPort = new IpAndPort();
                    hostIPAndLocalPort.Ip = tmpIP[0];
                    hostIPAndLocalPort.Port = Int32.Parse(tmpIP[1]);
                    hostIPAndLocalPort.index = number;
                    trListener = new Thread(new ParameterizedThreadStart(Listening));
                    trListener.Name = "TCPListener " + number.ToString();
                    trListener.IsBackground = true;
                    trListener.Start(hostIPAndLocalPort);
                }



                string[] tmpIP1 = listenIP[0].Split(':');
                string tmpUri = "http://" + tmpIP1[0] + ":" + tmpMsgHTTP2 + "/";

                trHttpListener = new Thread(new ParameterizedThreadStart(HttpUploadListening));
                trHttpListener.Name = "HttpListener upload  ";
                trHttpListener.IsBackground = true;
                trHttpListener.Start("http://" + tmpIP1[0] + ":" + tmpMsgHTTP + "/UPLOAD/");

                trHttpListener = new Thread(new ParameterizedThreadStart(HttpUpdateListening));
                trHttpListener.Name = "HttpListener update ";
                trHttpListener.IsBackground = true;
                trHttpListener.Start(tmpUri + "UPDATE/");
                // Clearing the field does not end either HTTP thread; both keep running as
                // background threads until the process exits or their loop fails.
                trHttpListener = null;

                //Check the folder to receive a file
                DirectoryInfo tmpMyFolderInfo = new DirectoryInfo(filePath);

                // File addition to collection file list for storing the received file name
                myBinList = new ArrayList();
                FileInfo[] tmpMyFile = tmpMyFolderInfo.GetFiles();


                // Get Bin Data in path
                foreach (FileInfo tmpFile in tmpMyFile)
                {
                    // Locked Until the code is processed
                    lock (myBinList)
                    {
                        myBinList.Add(filePath + tmpFile.Name);
                    }
                }


                // Get V9 Data in path
                tmpMyFolderInfo = new DirectoryInfo(V9_Data);
                // V9_Data has no trailing separator, so "\\" is inserted when building each full
                // path.
                myBinListV9 = new ArrayList();
                tmpMyFile = tmpMyFolderInfo.GetFiles();

                foreach (FileInfo tmpFile in tmpMyFile)
                {
                    // Locked Until the code is processed
                    lock (myBinListV9)
                    {
                        myBinListV9.Add(V9_Data + "\\" + tmpFile.Name);
                    }
                }


                // Get HTTP Data in path
                tmpMyFolderInfo = new DirectoryInfo(HTTP_Data);
                myBinListHTTP = new ArrayList();
                tmpMyFile = tmpMyFolderInfo.GetFiles();

                foreach (FileInfo tmpFile in tmpMyFile)
                {
                    // Locked Until the code is processed
                    lock (myBinListHTTP)
                    {
                        myBinListHTTP.Add(HTTP_Data + "\\" + tmpFile.Name);
                    }
                }



                // timer for analyse bin data
                timerAnalyse = new System.Timers.Timer(50);
                timerAnalyse.Elapsed += new ElapsedEventHandler(timerAnalyse_Tick);
                timerAnalyse.AutoReset = true;
                timerAnalyse.Enabled = true;

                //Check the folder to receive a file
                tmpMyFolderInfo = null;

                //Check the folder to receive a file
                tmpMyFolderInfo = new DirectoryInfo(textFilePath);


                #endregion
            }
        }



        #endregion



        /// <summary>
        /// Takes an object so it can run as a thread start. It posts the SendAlarm to ServerIP +
        /// "/setalarm.php" and always logs one line on the UI thread. On success the log text is
        /// the response result followed by a space; on failure it is "err " followed by the
        /// exception text.
        /// </summary>
        private void NoticeToServerSendAlarmOK(object sendAlarm)
        {
            SendAlarm tmp = (SendAlarm)sendAlarm;
            ServerResponse response;
            string result = "err";
            string alarmNumber = "";
            string exceptionMessage = "";
            try
            {
                response = PushMessageAPI.WELLARENLogin(ServerIP + "/setalarm.php", tmp, ref alarmNumber);
                result = response.result.ToString();
            }
            catch (Exception ex)
            {
                // The exception is kept rather than rethrown, so the finally block can log it
                // together with the "err" result.
                exceptionMessage = ex.ToString();

            }
            finally
            {
                result = result + " " + exceptionMessage;
                AddListItem d = new AddListItem(BackGroundLog);
                this.Invoke(d, "Send alarm settings ", " ", result);
                tmp = null;
            }

        }



        /// <summary>
        /// Thread body for the upload endpoint. It takes the prefix string, which must end in '/'
        /// as HttpListener requires; the caller passes one ending in /UPLOAD/.
        /// </summary>
        private void HttpUploadListening(object uri)
        {
            // HttpListener.IsSupported is false on platforms without HTTP.sys support. The thread
            // then ends after showing a message box, and no upload endpoint exists.
            if (!HttpListener.IsSupported)
            {
                MessageBox.Show("version is too low");
                return;
            }
            string URIPrefix = (string)uri;
            httpUploadlistener = new HttpListener();
            httpUploadlistener.Prefixes.Add(URIPrefix);

            #region start httpListener
            try
            {
                // Start can fail, for example when the port is in use or the prefix is not
                // permitted for the account. The error and its code are logged and the thread ends
                // without listening.
                httpUploadlistener.Start();
            }
            catch (HttpListenerException ex)
            {
                string strErr = ex.Message;
                int Errcode = ex.ErrorCode;
                this.Invoke(new AddListItem(BackGroundLog), "", "HttpUpload", strErr + " ErrCode:" + Errcode.ToString());
                return; //Can't Listening stop thread
            }
            catch (Exception ex)
            {
                string strErr = ex.Message;
                this.Invoke(new AddListItem(BackGroundLog), "", "HttpUpload", strErr);
                return; //Can't Listening stop thread
            }
            #endregion

            try
            {
                // GetContext blocks until a request arrives. Each request is handed to its own
                // background thread running ProcessHttpUpload, so a slow upload does not hold up
                // the next one. The loop ends only through an exception, such as the listener
                // being stopped or closed.
                while (true)
                {
                    HttpListenerContext listenerContext = httpUploadlistener.GetContext();
                    Thread myThread = new Thread(new ParameterizedThreadStart(ProcessHttpUpload));
                    myThread.IsBackground = true;
                    myThread.Start(listenerContext);
                }
            }
            catch (Exception ex)
            {
                this.Invoke(new AddListItem(BackGroundLog), "", "HttpUpload", ex.ToString());
            }
            finally
            {
                // The finally block stops the listener and logs STOP whenever the accept loop
                // ends.
                httpUploadlistener.Stop();
                this.Invoke(new AddListItem(BackGroundLog), "", "HttpUpload", "STOP");
            }

        }


    }
}
