/*
 * Serves firmware updates over HTTP. HttpUpdateListening accepts requests on one prefix and hands
 * each one to ProcessHttpUpdate on its own background thread. ProcessHttpUpdate reads the body,
 * keeping only the first part when the body starts with "--", and decodes a fixed binary header
 * that describes the device. It then picks the first entry in the firmware table whose device
 * name, hardware and module match and whose firmware byte is higher than the device's. The chosen
 * file is reordered, checked against its trailing 16 bytes, optionally framed for V9, and sent
 * back after four 0x23 bytes; a failed check or a missing file gets "$$$$". Log lines go through
 * Invoke to BackGroundLog on the form's thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
	public partial class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// obj is the HttpListenerContext that HttpUpdateListening passes to Thread.Start.
        /// </summary>
        private void ProcessHttpUpdate(object obj)
        {
            HttpListenerContext context = obj as HttpListenerContext;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Stream input = request.InputStream;
            string ip = request.RemoteEndPoint.ToString();
            string[] str = ip.Split(':');

            // location stays null when qqwry.dat is absent, and the log entry then has no
            // location.
            string location = null;
            if (File.Exists(xmlPath + @"\qqwry.dat"))
            {
                IPScanner ips = new IPScanner();
                ips.DataPath = xmlPath + @"\qqwry.dat";
                ips.IP = str[0];
                location = ips.IPLocation();
                ips = null;
            }

			// Invoke blocks this worker until the form's thread has run BackGroundLog, so one
			// request's entries appear in call order.
			this.Invoke(new AddListItem(BackGroundLog), new object[]{td.ClientConnSuc+" REMOTE UPDATE",ip,location});
            VersionInfo ver = new VersionInfo();
			byte [] rBytes;

            // ContentLength64 is -1 when the client sends no length, as with a chunked body, so
            // such requests also get the "$$$$,ERROR_CODE=1" reply.
            if (request.ContentLength64 <= 0)
            {
                string StrPackge = "$$$$,ERROR_CODE=1";
                this.Invoke(new AddListItem(BackGroundLog), new object[] { "data length = 0", ip, StrPackge });
                byte[] packge = Encoding.Default.GetBytes(StrPackge);
                response.ContentLength64 = packge.Length;
                Stream output = response.OutputStream;
                output.Write(packge, 0, packge.Length);
                output.Close();
                input.Close();
                return;
            }
            else
            {
                try
                {
					// The loop reads up to ContentLength64 bytes and stops early if Read returns
					// 0, so rBytes can be shorter than the declared length.
					int streamBase = 0;
					long streamLength = request.ContentLength64;
					byte[] streamBuffer = new byte[1024];
					int streamReadLength;
					using (MemoryStream body = new MemoryStream())
					{
						while (streamLength > 0)
						{
							// streamBase is this chunk's size: 1024 or the remainder. A length of
							// 2500 reads 1024, 1024 and then 452.
							if (streamLength > streamBuffer.Length)
								streamBase = streamBuffer.Length;
							else
								streamBase = (int)streamLength;
							streamReadLength = input.Read (streamBuffer, 0, streamBase);
							if (streamReadLength == 0)
							{
								break;
							}
							body.Write(streamBuffer, 0, streamReadLength);
							streamLength -= streamReadLength;
						}
						rBytes = body.ToArray();
					}

                    // A body that starts with the ASCII bytes "--" is treated as a
                    // multipart/form-data body, and only the first part's content is kept.
                    if (rBytes[0] == 0x2d && rBytes[1] == 0x2d)
                    {
                        int iHead = 0;
                        int iTail = 0;

                        // iHead lands just past the first CR LF CR LF, the blank line that ends
                        // the part headers; it stays 0 if there is none.
                        for (int jj = 0; jj < rBytes.Length - 4; jj++)
                        {
                            if (rBytes[jj] == 0x0d && rBytes[jj + 1] == 0x0a && rBytes[jj + 2] == 0x0d && rBytes[jj + 3] == 0x0a)
                            {
                                iHead = jj + 4;
                                break;
                            }
                        }

                        // iTail is the last byte before the next CR LF. For
                        // "...\r\n\r\nABC\r\n--x", iHead points at 'A' and iTail at 'C', so 3
                        // bytes are copied.
                        for (int jj = iHead; jj < rBytes.Length - 2; jj++)
                        {
                            if (rBytes[jj] == 0x0d && rBytes[jj + 1] == 0x0a)
                            {
                                iTail = jj - 1;
                                break;
                            }
                        }

                        byte[] tempByteBuf = new byte[iTail - iHead + 1];
                        Array.Copy(rBytes, iHead, tempByteBuf, 0, tempByteBuf.Length);

                        rBytes = new byte[tempByteBuf.Length];
                        Array.Copy(tempByteBuf, 0, rBytes, 0, tempByteBuf.Length);
                    }

                    // The header layout used below is: bytes 0–15 IMEI, 16–19 version bytes, 24–31
                    // model, 32–47 module, 48–63 serial number, 64–71 counters and 80–127 company.
                    // A shorter body throws, and the general catch at the end logs it.
                    ver.Method = "UPDATE";

                    byte[] b = new byte[16];
                    Array.Copy(rBytes, 0, b, 0, 16);
                    // Trim('\0') strips the NUL padding from the fixed-width ASCII field.
                    ver.IMEI = Encoding.ASCII.GetString(b).Trim('\0');

                    ver.Hardware = rBytes[16];
                    ver.Firmware = rBytes[17];
                    ver.UserType = rBytes[18];
                    ver.Display = rBytes[19];


                    b = new byte[8];
                    Array.Copy(rBytes, 24, b, 0, 8);
                    string model = Encoding.ASCII.GetString(b).Trim('\0');
                    // The model code becomes the display name that is later matched against the
                    // firmware table; codes not listed become "unknow".
                    switch (model)
                    {
                        case "PC":
                            ver.DeviceName = model;
                            break;

                        case "IP2ETH":
                            ver.DeviceName = "IPDL-II-Ethernet";
                            break;

                        case "IP2WIFI":
                            ver.DeviceName = "IPDL-II-WiFi";
                            break;

                        case "IP2GPRS":
                            ver.DeviceName = "IPDL-II-GPRS";
                            break;

                        case "IP23G":
                            ver.DeviceName = "IPDL-II-3G";
                            break;

                        case "IPGPRS":
                            ver.DeviceName = "IP-GPRS";
                            break;

                        case "IPWIFI":
                            ver.DeviceName = "IP-WIFI";
                            break;

                        case "V9":
                            ver.DeviceName = "V9";
                            break;

                        case "V6GPRS":
                            ver.DeviceName = "V64-GPRS-EM";
                            break;

                        case "V6GPRSMA":
                            ver.DeviceName = "V67-GPRS-M1A";
                            break;

                        case "V6GPRSMB":
                            ver.DeviceName = "V68-GPRS-M1B";
                            break;

                        case "V6GPRS15":
                            ver.DeviceName = "V65-GPRS-15693";
                            break;
                        default:
                            ver.DeviceName = "unknow";
                            break;
                    }
                    b = new byte[16];
                    Array.Copy(rBytes, 48, b, 0, 16);
                    ver.SerialNo = Encoding.ASCII.GetString(b).Trim('\0');
                    // The counters are big-endian, so bytes 0x01 0x02 give 258.
                    ver.FrameNum = rBytes[64] * 256 + rBytes[65];
                    ver.FrameSum = rBytes[66] * 256 + rBytes[67];
                    // Four big-endian bytes; 00 01 00 00 gives 65536.
                    ver.TotalBytes = rBytes[68] * 256 * 256 * 256 + rBytes[69] * 256 * 256 + rBytes[70] * 256 + rBytes[71];
                    b = new byte[16];
                    Array.Copy(rBytes, 32, b, 0, 16);
                    ver.Module=Encoding.ASCII.GetString(b).Trim('\0');

					byte[] byteTemp = new byte[48];
					Array.Copy(rBytes, 80, byteTemp, 0, 48);

					// Control bytes, 0xff and a fixed set of punctuation bytes become spaces, so
					// the decoded company name contains none of them.
					for(int i = 0; i < 48; i ++)
					{
						if ((byteTemp[i] < 32) || (byteTemp[i] == 92) || (byteTemp[i] == 47) ||
							(byteTemp[i] == 58) || (byteTemp[i] == 42) || (byteTemp[i] == 63) ||
							(byteTemp[i] == 34) || (byteTemp[i]==60) || (byteTemp[i]==62) || 
							(byteTemp[i]==0x7c) || (byteTemp[i]==95) || (byteTemp[i]==0xff))
							byteTemp[i] = 0x20;
					}

					// The utf8_probability score picks the decoding: above 80 it is UTF-8,
					// otherwise the system default code page. Trim then drops the padding spaces.
					int max_probability = utf8_probability(byteTemp);
					if (max_probability > 80)
					{
						ver.Company=Encoding.UTF8.GetString(byteTemp).Trim();
					}
					else
					{
						ver.Company=Encoding.Default.GetString(byteTemp).Trim();
					}

                    // PC devices log the version bytes as dotted hex with "{0:X}.", for example
                    // 1.2.A.3.; other devices log each byte as two hex digits, such as 0A.
                    if(ver.DeviceName=="PC")
                        this.Invoke(new AddListItem(BackGroundLog), new object[] { "Company:" + ver.Company, ip, "device:" + ver.DeviceName + ",MAC:" + ver.IMEI + ",Version:" + String.Format("{0:X}.", ver.Hardware) + String.Format("{0:X}.", ver.Firmware) + String.Format("{0:X}.", ver.UserType) + String.Format("{0:X}.", ver.Display) +",FileLength:"+ver.TotalBytes});
                    else
                        this.Invoke(new AddListItem(BackGroundLog), new object[] { "Company:"+ver.Company, ip, "device:" + ver.DeviceName + ",SerialNo:"+ver.SerialNo+",IMEI:" + ver.IMEI + ",Hardware:" + String.Format("{0:X2}", ver.Hardware) + ",Firmware:" + String.Format("{0:X2}", ver.Firmware) + ",UserType:" + String.Format("{0:X2}", ver.UserType) + ",Module:"+ver.Module+",FileLength:" + ver.TotalBytes });
                    // An IMEI that holds any character not allowed in a file name is replaced by a
                    // new GUID string.
                    if (!this.ValidString(ver.IMEI))
                    {
                        ver.IMEI = System.Guid.NewGuid().ToString();
                    }
                    byte fw = 0;
                    string file = "";

                    // The first matching entry in table order wins, even if a later one is newer.
                    // When nothing matches, fw stays 0 and file stays "".
                    for (int i = 0; i < firmware.Length; i++)
                    {
                        if ((firmware[i].DeviceName == ver.DeviceName) && (firmware[i].Hardware == ver.Hardware) && (firmware[i].Firmware > ver.Firmware)&&((firmware[i].Module==ver.Module) ))
                        {
                            fw = firmware[i].Firmware;
                            file = firmware[i].File;
                            break;
                        }
                    }

                    byte[] package = Encoding.Default.GetBytes("$$$$");

                    // When file is "", the path names the folder itself. File.Exists is false for
                    // a directory, so the file-not-found reply is sent.
                    if (File.Exists(HttpFirmwarePath + @"\" + file))
                    {
                        // The whole file is read into memory, so its length must fit in an int.
                        FileStream fs = new FileStream(HttpFirmwarePath + @"\" + file, FileMode.Open, FileAccess.Read);
                        int filelen = (int)fs.Length;
                        byte[] fileBuf = new byte[filelen];
                        fs.Read(fileBuf, 0, filelen);
                        fs.Close();

                        // Swaps bytes 0–255 with 256–511, then 512–767 with 1280–1535. The file
                        // must therefore be at least 1536 bytes long.
                        byte[] tempbuf = new byte[256];
                        Array.Copy(fileBuf, 256, tempbuf, 0, 256);
                        Array.Copy(fileBuf, 0, fileBuf, 256, 256);
                        Array.Copy(tempbuf, 0, fileBuf, 0, 256);

                        Array.Copy(fileBuf, 512, tempbuf, 0, 256);
                        Array.Copy(fileBuf, 1280, fileBuf, 512, 256);
                        Array.Copy(tempbuf, 0, fileBuf, 1280, 256);

                        // The last 16 bytes of the reordered file are the expected checksum; bin
                        // holds everything before them.
                        byte[] bin = new byte[filelen - 16];//remove md5
                        Array.Copy(fileBuf, 0, bin, 0, fileBuf.Length - 16);
                        byte[] chkm = new byte[16];
                        for (int i = 0; i < 16; i++)
                        {
                            chkm[i] = fileBuf[fileBuf.Length - 16 + i];
                        }
                        fileBuf = null;
                        // result marks a failed model check. When it is true, the checksum step is
                        // skipped and "$$$$" is sent.
                        bool result = false;
						// For IP2GPRS, V9 and V6GPRS, bytes 4–5 (4–6 for V6GPRS) of the image must
						// equal fixed values. The other listed models pass unchecked, and any
						// other model code fails.
						switch(model)
						{
							case "IP2GPRS":
								if((bin[4]!=0x49) || (bin[5]!=0x0a))
								{
									package = Encoding.Default.GetBytes("$$$$");
									response.ContentLength64 = package.Length;
									this.Invoke(new AddListItem(BackGroundLog), new object[] { "$$$$ firmware File: model Error", ip, "" });
									result=true;
								}
								break;
							case "V9":
								if((bin[4]!=0x56) || (bin[5]!=0x39))
								{
									package = Encoding.Default.GetBytes("$$$$");
									response.ContentLength64 = package.Length;
									this.Invoke(new AddListItem(BackGroundLog), new object[] { "$$$$ firmware File: model Error", ip, "" });
									result=true;
								}
								break;
							case "V6GPRS":
								if((bin[4]!=0x56) || (bin[5]!=0x36) || (bin[6]!=0x34))
								{
									package = Encoding.Default.GetBytes("$$$$");
									response.ContentLength64 = package.Length;
									this.Invoke(new AddListItem(BackGroundLog), new object[] { "$$$$ firmware File: model Error", ip, "" });
									result=true;
								}
								break;
							case "PC":
							case "IP2ETH":
							case "IP2WIFI":
							case "IP23G":
							case "IPGPRS":
							case "IPWIFI":
							case "V6GPRSMA":
							case "V6GPRSMB":
							case "V6GPRS15":
								break;
							default:
								package = Encoding.Default.GetBytes("$$$$");
								response.ContentLength64 = package.Length;
								this.Invoke(new AddListItem(BackGroundLog), new object[] { "", ip, "$$$$ firmware File: model Error" });
								result=true;
								break;
						}

                        if (!result)
                        {
                            // Algorithm.GetMD5 over bin is compared byte by byte with chkm; one
                            // differing byte yields the "$$$$" reply.
                            byte [] md5 = Algorithm.GetMD5(bin);

                            bool bTrue = true;
                            for (int i = 0; i < 16; i++)
                            {
                                if (md5[i] != chkm[i])
                                {
                                    bTrue = false;
                                    break;
                                }
                            }

                            if (!bTrue)
                            {
                                package = Encoding.Default.GetBytes("$$$$");
                                response.ContentLength64 = package.Length;
                                bin = null;
								this.Invoke(new AddListItem(BackGroundLog), new object[]{"",ip, "$$$$ firmware File: MD5 Error"});
                            }
                            else
                            {
                                int curLen = bin.Length;

								// V9 images at firmware byte 18 or above are cut into 512-byte
								// frames, each followed by an XOR byte and a SUM byte. For curLen
								// 1100, framenum is 3, frames are 512, 512 and 76 bytes long, and
								// the total is 1106.
								if((model == "V9") && (fw >= 18))
								{
									int framenum = (curLen + 512 - 1) / 512;
									int framelen = 0;
									byte [] newpackage = new byte[curLen + framenum * 2];
									for(int i = 0; i < framenum; i++)
									{
										if(i == framenum-1)
										{
											framelen = curLen - 512 * i;
										}
										else
										{
											framelen = 512;
										}

										byte [] pack = new byte[framelen + 2];
										Array.Copy(bin, 512 * i, pack, 0, framelen);
										
										// XOR starts from the first byte and folds in the rest.
										// SUM adds every byte with wrap-around, so it is the sum
										// mod 256.
										byte XOR = pack[0];
										byte SUM = 0;
										for (int j = 0; j < framelen; j++)
										{
											SUM += pack[j]; 
										}

										for (int j = 1; j < framelen; j++)
										{
											XOR ^= pack[j]; 
										}
										pack[pack.Length-2]=XOR;
										pack[pack.Length-1]=SUM;

										// A stride of 514 puts each frame and its two check bytes
										// right after the previous frame: offsets 0, 514, 1028.
										Array.Copy(pack, 0, newpackage, (512 + 2) * i, pack.Length);
									}
									bin = new byte[newpackage.Length];
									Array.Copy(newpackage, 0, bin, 0, newpackage.Length);
									newpackage = null;
								}
										
                                // The success reply is four 0x23 bytes followed by the image,
                                // framed or not.
                                curLen = bin.Length;
                                package = new byte[curLen + 4];
                                for (int i = 0; i < 4; i++)
                                {
                                    package[i] = 0x23;
                                }
                                Array.Copy(bin, 0, package, 4, bin.Length);
                                bin = null;

								this.Invoke(new AddListItem(BackGroundLog), new object[] { "Company:"+ver.Company, ip, "firmware File:" + file + " FrameNum:" + ver.FrameNum + " FrameSum:" + ver.FrameSum + " curLen:" + curLen });
							}
                        }
                    }
                    else
                    {
                        package = Encoding.Default.GetBytes( "$$$$" );
                        response.ContentLength64 = package.Length;
                        this.Invoke(new AddListItem(BackGroundLog), new object[] { "", ip, "$$$$ firmware File: file not found" });
                    }

                    try
                    {
                        // Setting the length here covers every branch, with the same value that
                        // any earlier assignment used.
                        response.ContentLength64 = package.Length;
                        Stream output = response.OutputStream;
                        output.Write(package, 0, package.Length);
                        output.Close();
                        this.Invoke(new AddListItem(BackGroundLog), new object[] {"Company:"+ver.Company, ip, "Remote update firmware successfully" });
                    }
                    catch (Exception e)
                    {
                        this.Invoke(new AddListItem(BackGroundLog), new object[] { "", ip, e.Message });
                    }

                }
                catch (HttpListenerException ex)
                {
                    string stmp = ex.Message;
                    int code = ex.ErrorCode;
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", ip, "code:" + code.ToString() + stmp });
                }
                catch (System.Exception ex)
                {
                    string stmp = ex.Message;
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", ip, stmp });
                }
            }
            input.Close();
        }

        /// <summary>
        /// uri is the prefix string for the listener. The method blocks in GetContext until the
        /// listener stops or fails.
        /// </summary>
        private void HttpUpdateListening(object uri)
        {
            if (!HttpListener.IsSupported)
            {
                // Returns without listening when HttpListener is not supported on this system.
                MessageBox.Show("Version is too low");
            }
            else
            {
                string pfx = (string)uri;
                // The listener is kept in a field. Stopping or closing it makes the blocked
                // GetContext throw, which ends the accept loop.
                httpUpdatelistener = new HttpListener();
                httpUpdatelistener.Prefixes.Add(pfx);

                try
                {
                    httpUpdatelistener.Start();
                }
                catch (HttpListenerException se)
                {
                    string stmp = se.Message;
                    int code = se.ErrorCode;
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", "HttpUpload", stmp + " ErrCode:" + code.ToString() });
                    return;
                }
                catch (System.Exception ex)
                {
                    string stmp = ex.Message;
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", "HttpUpload", stmp });
                    return;
                }
                try
                {
                    while (true)
                    {
                        HttpListenerContext contex = httpUpdatelistener.GetContext();
                        // Each request gets its own background thread, so requests run in parallel
                        // and none of them keeps the process alive at exit.
                        Thread AcceptProtocol = new Thread(new ParameterizedThreadStart(this.ProcessHttpUpdate));
                        AcceptProtocol.IsBackground = true;
                        AcceptProtocol.Start(contex);
                    }
                }
                catch (System.Exception e)
                {
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", "HttpUpload", e.ToString() });
                }
                finally
                {
                    // Runs whenever the accept loop ends, stopping the listener and logging STOP.
                    httpUpdatelistener.Stop();
                    this.Invoke(new AddListItem(BackGroundLog), new object[] { "", "HttpUpload", "STOP" });
                }
            }
        }

		/// <summary>
		/// Returns false if str contains any character from Path.GetInvalidFileNameChars, otherwise
		/// true; an empty string counts as valid, and str must not be null.
		/// </summary>
		public bool ValidString(string str)
		{
			bool valid = true;
			char [] invalidChars = System.IO.Path.GetInvalidFileNameChars();
			foreach (char c in invalidChars )
			{
				if(str.IndexOf(c)!=-1)
				{
					valid=false;
					break;
				}
			}
			return valid;
		}
	}
}
