/*
 * Runs a background scan that asks the configured host for file-match rules, turns each rule tree
 * into a regular expression, searches every fixed, ready drive for matching files through
 * PowerShell, and posts each file's hash, size, timestamps, company and signer back to the host.
 * Collect starts ThreadCollection on a background thread. ThreadCollection calls GetFilePath,
 * which recurses through AND/OR nodes and calls BlackListRemove at each leaf, and then calls Scan
 * once per drive. Scan puts the pattern and the drive root into its script as single-quoted
 * literals through QuoteLiteral, and waits up to ten minutes for a JSON result. Each worker method
 * logs and swallows its own exceptions, so a bad rule or drive gives an empty or null result
 * rather than a thrown error.
 */
using SelbeRia;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;

namespace SelbeRia.Collections
{
    public class InDepthAnalysis
    {
        /// <summary>
        /// Holds the most recently started worker. Collect overwrites it without checking whether
        /// an earlier thread is still running, so two calls can scan at the same time.
        /// </summary>
        private Thread _thread;

        public InDepthAnalysis()
        {
            Console.WriteLine("TORVEMEX_InDepthAnalysis_Service_Initialize");
        }

        public void Collect()
        {
            // Collect returns at once, and the scan runs on this thread. Because it is a
            // background thread, it does not keep the process alive at shutdown.
            _thread = new Thread(ThreadCollection);
            _thread.Name = "TORVEMEX_InDepthAnalysis_Thread";
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// Thread Collection
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.InDepthAnalysis, "[START]", false);
            try
            {
                AVLog.Log(LogSource.InDepthAnalysis, "GetDrives", true);
                // The drive list is read once here and reused for every rule in the response.
                DriveInfo[] drives = DriveInfo.GetDrives();

                JArray jaResponse = null;
                string sTORVEMEXHost = SettingsProvider.GetInstance().GetSetting("TORVEMEX_HOST");
                JObject joParams = new JObject();
                joParams.Add("type", "InDepthAnalysis_Input");
                // The request type InDepthAnalysis_Input asks for the rule list, which is expected
                // back as a JSON array of rule objects.
                ApiResult rst = new APIClient(sTORVEMEXHost).Call(joParams);
                if (rst.Success && !String.IsNullOrWhiteSpace(rst.Result))
                {
                    try
                    {
                        // A malformed body leaves jaResponse null, so the rule loop is skipped and
                        // only the start and end markers are logged.
                        jaResponse = JArray.Parse(rst.Result);
                    }
                    catch (Exception) { }

                    // The raw body is logged even when parsing failed, which helps diagnose a
                    // response that is not an array.
                    AVLog.Log(LogSource.InDepthAnalysis, "Response=" + rst.Result, true);
                }
                if (jaResponse != null)
                {
                    AVLog.Log(LogSource.InDepthAnalysis, $"Services : {jaResponse.Count}", false);
                    try
                    {
                        // The loop casts each element to JObject. A non-object element throws, and
                        // the catch below then ends processing of all remaining rules, not just
                        // that one.
                        foreach (JObject joAttr_A in jaResponse)
                        {
                            // The rule tree sits under "Attribute", and elements without it are
                            // skipped silently.
                            if (joAttr_A != null && joAttr_A["Attribute"] != null)
                            {
                                string filepath, fullcommandline;
                                // filepath receives the regex that Scan matches against full file
                                // names. fullcommandline receives the ArgU values of the leaves,
                                // joined by spaces.
                                GetFilePath((JObject)joAttr_A["Attribute"], null, out filepath, out fullcommandline);
                                AVLog.Log(LogSource.InDepthAnalysis, $"({joAttr_A["Id"]}){filepath}", false);

                                JArray itemsScan = new JArray();

                                //Scan ALL
                                foreach (DriveInfo d in drives)
                                {
                                    // Only local fixed disks that are ready are searched, so
                                    // removable, network and optical drives are never scanned.
                                    if (d.DriveType == DriveType.Fixed && d.IsReady)
                                    {
                                        JArray aFileInfo = Scan(filepath, d.Name);
                                        if (aFileInfo != null)
                                        {
                                            foreach (JObject joLst1 in aFileInfo.Cast<JObject>())
                                            {
                                                // Entries without a hash are dropped, for example
                                                // when Get-FileHash could not read a locked file and
                                                // returned no Hash.
                                                if (joLst1 != null && joLst1["Sha256Hash"] != null && !String.IsNullOrEmpty(joLst1["Sha256Hash"].ToString()))
                                                {
                                                    JObject joFile1 = new JObject();
                                                    joFile1.Add("FullPath", joLst1["FullPath"] != null ? joLst1["FullPath"].ToString() : "");
                                                    joFile1.Add("Sha256Hash", joLst1["Sha256Hash"] != null ? joLst1["Sha256Hash"].ToString() : "");
                                                    joFile1.Add("FileName", joLst1["FileName"] != null ? joLst1["FileName"].ToString() : "");
                                                    joFile1.Add("FileSize", joLst1["FileSize"] != null ? joLst1["FileSize"].ToString() : "");
                                                    joFile1.Add("Company", joLst1["Company"] != null ? joLst1["Company"].ToString() : "");
                                                    joFile1.Add("Signer", joLst1["Signer"] != null ? joLst1["Signer"].ToString() : "");
                                                    // A missing timestamp becomes the default DateTime
                                                    // (year 1 with unspecified kind) before it is
                                                    // converted to UTC.
                                                    joFile1.Add("LastWriteTimeUtc", (joLst1["LastWriteTimeUtc"] != null ? (DateTime)joLst1["LastWriteTimeUtc"] : new DateTime()).ToUniversalTime());
                                                    joFile1.Add("CreationTimeUtc", (joLst1["CreationTimeUtc"] != null ? (DateTime)joLst1["CreationTimeUtc"] : new DateTime()).ToUniversalTime());

                                                    int iInputId;
                                                    // TryParse leaves 0 for a non-numeric id. If the key
                                                    // is absent, ToString on the null token throws, and
                                                    // the outer catch stops the remaining rules.
                                                    int.TryParse(joAttr_A["InDepthAnalysis_Input_Id"].ToString(), out iInputId);
                                                    JObject itemFileinfo = new JObject();
                                                    itemFileinfo.Add("DeviceName", Environment.MachineName);
                                                    itemFileinfo.Add("FileInfo", joFile1);
                                                    itemFileinfo.Add("CommandLine", fullcommandline);
                                                    // ExecutableFilePath carries the rule's Id, not the
                                                    // matched file's path, which is in
                                                    // FileInfo.FullPath.
                                                    itemFileinfo.Add("ExecutableFilePath", joAttr_A["Id"]);
                                                    itemFileinfo.Add("ServiceName", joAttr_A["ServiceName"]);
                                                    itemFileinfo.Add("InDepthAnalysis_Input_Id", iInputId);
                                                    itemsScan.Add(itemFileinfo);
                                                    itemFileinfo = null;
                                                    joFile1 = null;
                                                }
                                            }
                                        }
                                        if (aFileInfo != null)
                                        {
                                            aFileInfo.Clear();
                                            aFileInfo = null;
                                        }
                                    }
                                }

                                AVLog.Log(LogSource.InDepthAnalysis, $"itemsScan : {itemsScan.Count}", false);
                                // Results from all drives for one rule are sent in a single call.
                                // A rule with no hashed matches sends nothing.
                                if (itemsScan.Count > 0)
                                {
                                    JObject joParams2 = new JObject();
                                    joParams2.Add("type", "InDepthAnalysis_File");
                                    // Items is sent as a serialized JSON string, not as a nested
                                    // array.
                                    joParams2.Add("Items", itemsScan.ToString());

                                    // The host is looked up again for each rule, here through
                                    // FindSetting rather than the GetSetting used for the input
                                    // request.
                                    ApiResult rst2 = new APIClient(SettingsProvider.GetInstance().FindSetting("TORVEMEX_HOST")).Call(joParams2);
                                    if (rst2.Success)
                                    {
                                        AVLog.Log(LogSource.InDepthAnalysis, $"API Result : Success ({joAttr_A["Id"]})", false);
                                    }
                                    else
                                    {
                                        AVLog.Log(LogSource.InDepthAnalysis, "API Result : Fail, ", false);
                                        AVLog.Log(LogSource.InDepthAnalysis, "  Error Raw=" + (rst2.Result ?? rst2.Raw), false);
                                    }
                                    rst2 = null;
                                    joParams2 = null;
                                }
                                else
                                {
                                    AVLog.Log(LogSource.InDepthAnalysis, "ignore", false);
                                }
                                // The list is cleared per rule, so each API call carries only the
                                // current rule's files.
                                itemsScan.Clear();
                                itemsScan = null;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        AVLog.Log(LogSource.InDepthAnalysis, "Error2", false);
                        AVLog.Log(LogSource.InDepthAnalysis, ee.Message ?? "", false);
                        AVLog.Log(LogSource.InDepthAnalysis, ee.StackTrace ?? "", false);
                    }
                }
                rst = null;
                joParams = null;
                drives = null;
                if (jaResponse != null)
                {
                    jaResponse.Clear();
                    jaResponse = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Error", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.InDepthAnalysis, "[END]", false);
        }

        private JArray Scan(string sTarget, string drive = "C:\\")
        {
            // 600000 ms is ten minutes, and this limit applies to each drive of each rule
            // separately.
            int iScanMaxWaitTime = 600000;

            JArray collectData = null;
            try
            {
                // The script is joined as strStart, quoted pattern, strPathCompare, quoted drive,
                // then strEnd. This yields lines such as $pattern = '...'; and $drive = 'C:\';
                // ahead of the pipeline. -match is a case-insensitive regex test on each FullName,
                // and ConvertTo-Json -Compress returns one JSON string.
                string strStart = @"$OutputEncoding = [Text.Encoding]::UTF8;
                $pattern = ";
                string strPathCompare = @";
                $drive = ";
                string strEnd = @";
                $fileCollected = @(Get-ChildItem -Path $drive -Recurse -File -Force -ErrorAction SilentlyContinue |
                    Where-Object { $_.FullName -match $pattern } |
                    ForEach-Object {
                        $current = $_;
                        $signature = Get-AuthenticodeSignature -FilePath $current.FullName;
                        @{
                            FullPath = $current.FullName;
                            FileName = $current.Name;
                            FileSize = $current.Length;
                            CreationTimeUtc = $current.CreationTimeUtc.ToString('o');
                            LastWriteTimeUtc = $current.LastWriteTimeUtc.ToString('o');
                            Sha256Hash = (Get-FileHash -Algorithm SHA256 -LiteralPath $current.FullName).Hash;
                            Company = $current.VersionInfo.CompanyName;
                            Signer = $signature.SignerCertificate.Subject;
                        }
                    });
                ConvertTo-Json -InputObject $fileCollected -Depth 99 -Compress";

                string script_data = strStart + QuoteLiteral(sTarget) + strPathCompare + QuoteLiteral(drive) + strEnd;
                // The script is wrapped in a script block passed to Invoke-Command. The drive and
                // pattern text enter only as quoted literals, never as bare script.
                string command_data = @"Invoke-Command -ScriptBlock {" + script_data + "}";


                // Each scan gets its own new runspace, so no variables carry over between drives
                // or rules.
                PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);
                ps.AddCommand("Invoke-Command");
                ps.AddParameter("ScriptBlock", ScriptBlock.Create(command_data));


                IAsyncResult result = ps.BeginInvoke();
                // WaitOne returns false on timeout, and the method then returns null, which the
                // caller treats as no files.
                if (result.AsyncWaitHandle.WaitOne(iScanMaxWaitTime)) // Timespan 10 Min
                {
                    // The JSON text is expected as the first output object, and any other output
                    // objects are ignored.
                    List<PSObject> list = ps.EndInvoke(result).Cast<PSObject>().ToList();

                    if (list != null && list.Count > 0)
                    {
                        try
                        {
                            // Text that does not parse as an array, such as a single object,
                            // leaves collectData null.
                            collectData = JArray.Parse(list[0].ToString());
                            AVLog.Log(LogSource.InDepthAnalysis, $"({collectData.Count})", false);
                        }
                        catch { }
                    }
                    list.Clear();
                    list = null;
                }
                else
                {
                    AVLog.Log(LogSource.InDepthAnalysis, $"Time Out ({iScanMaxWaitTime})", false);
                }

                ps.Dispose();
                ps = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Error 3", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.StackTrace ?? "", false);
            }
            return collectData;
        }

        /// <summary>
        /// PowerShell treats the straight apostrophe and the four curly single quotes as
        /// single-quote delimiters, and doubling any of them escapes it. For example, O'Brien
        /// becomes 'O''Brien'. A null value gives an empty literal.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            if (value == null) return "''";
            return "'" + value.Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B") + "'";
        }

        /// <summary>
        /// A leaf node has Path ("Folder" or "File"), ServiceName, Quoted, ArgU, and a name in
        /// Attribute[0]. Any other node combines Attribute[0] and Attribute[1] under Operator.
        /// Given an AND of Folder "Foo" and File "a.exe" for a service other than SrkService, the
        /// leaves give (.*\\Foo\\.*) and (\\a.exe$), and the result is
        /// ^(?=.*(.*\\Foo\\.*))(?=.*(\\a.exe$)).
        /// </summary>
        private void GetFilePath(JObject joA, string pargs, out string cmd, out string args)
        {
            cmd = "";
            // pargs carries arguments already gathered, so ArgU values accumulate from left to
            // right across the tree.
            args = pargs;
            if (string.IsNullOrEmpty(args)) args = "";
            try
            {
                if (joA != null)
                {
                    if (joA["Path"] != null)
                    {
                        cmd += BlackListRemove(joA["ServiceName"].ToString(), joA["Path"].ToString(), joA["Attribute"][0].ToString(),
                            Convert.ToBoolean(joA["Quoted"]));
                        args += (string.IsNullOrEmpty(args) ? "" : " ") + $"{joA["ArgU"]}";
                    }
                    else
                    {
                        // The left child's arguments are fed into the right child, so both leaves'
                        // ArgU values end up in args.
                        GetFilePath((JObject)joA["Attribute"][0], args, out string firstCmd, out string firstArgs);
                        args = firstArgs;
                        GetFilePath((JObject)joA["Attribute"][1], args, out string secondCmd, out string secondArgs);
                        args = secondArgs;
                        if (!string.IsNullOrWhiteSpace(firstCmd) && !string.IsNullOrWhiteSpace(secondCmd))
                        {
                            // An operator other than AND or OR leaves cmd empty even when both
                            // children produced patterns.
                            switch (joA["Operator"].ToString())
                            {
                                case "AND":
                                    cmd += "^(?=.*" + firstCmd + ")(?=.*" + secondCmd + ")";
                                    break;
                                case "OR":
                                    cmd += "(" + firstCmd + "|" + secondCmd + ")";
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(firstCmd)) cmd += firstCmd;
                        else if (!string.IsNullOrWhiteSpace(secondCmd)) cmd += secondCmd;
                    }
                };
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Error", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.StackTrace ?? "", false);
            }
        }


        /// <summary>
        /// BlackList Remove
        /// </summary>
        private string BlackListRemove(string sServiceName, string pathType, string normalPath, bool quoted)
        {
            string normalstring = "";
            try
            {
                // For SrkService, the folder pattern is anchored with ^ when Quoted is true, or
                // prefixed with \s* when it is false. The backslash separators are dropped, so
                // Folder "Foo" quoted gives (^.*Foo.*). Other services use no prefix.
                string reg = sServiceName == "SrkService" ? quoted ? "^" : "\\s*" : "";
                string separator = sServiceName == "SrkService" ? "" : @"\\";
                // A pathType other than Folder or File returns an empty string, which GetFilePath
                // treats as no pattern for that leaf.
                if (pathType == "Folder")
                {
                    normalstring = string.Concat(normalstring, "(", reg, ".*", separator, normalPath, separator, ".*)");
                }
                else if (pathType == "File")
                {
                    // File patterns always require a backslash before the name and end of string
                    // after it, regardless of service or quoting.
                    normalstring = normalstring + @"(\\" + normalPath + "$)";
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Error", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, e.StackTrace ?? "", false);
            }
            return normalstring;
        }
    }
}
