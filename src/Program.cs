using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace KillExplorerGameLauncher
{
    class Program
    {
        public static string tempPath = Path.GetTempPath();
        public static string assembPath = new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
        /// <summary>
        /// CodeBase is a URI; its LocalPath is unescaped, so spaces and other letters in the
        /// folder name give a usable path for the batch script and the File.Exists check.
        /// </summary>
        public static string gamePath = Path.GetDirectoryName(assembPath);
        public static string gameName = "Earthsiege 2";
        public static string gameBAT = "ES2.bat";
        public static string gameEXE = "ES.EXE";
        public static string ErrLog = tempPath + "\\" + gameName + "_ERR.LOG";

        static void Main(string[] args)
        {
            String line = Environment.NewLine; //returns \r\n
            String _batchScriptContent = "@echo off" + line;
            // /F force-ends every explorer.exe, which takes the taskbar and desktop away until the
            // restart line below.
            _batchScriptContent += "taskkill /F /IM explorer.exe" + line;
            // Quoted so a game folder with spaces still runs. A batch script waits for this
            // program to end before going to the next line, so the shell stays closed for the
            // whole game session.
            _batchScriptContent += "\"" + gamePath +"\\"+ gameEXE + "\"" + line;
            // "start" launches the shell without the script waiting on it, so the script can reach
            // "exit" and the launcher's wait can return.
            _batchScriptContent += "start  %WINDIR%\\explorer.exe" + line;
            _batchScriptContent += "exit";
            String _tempFilePath = tempPath+"\\"+gameBAT;                      

           
            try
            {
                StreamWriter _writer = new StreamWriter(_tempFilePath);
                // Write the content to the file
                _writer.WriteLine(_batchScriptContent);

                // Close the file stream
                _writer.Close();
            }
            // Catch any error
            catch (Exception exec)
            {
                String errMsg = "Error: " + exec.Message;
                MessageBox.Show(errMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // The timestamp uses a 12-hour clock with AM/PM, so entries from different runs
                // can be told apart in the shared log.
                WriteLog("Error: " + DateTime.Now.ToString("MM/dd/yyyy, h:mm:ss tt") + " " + exec.Message);
            }

            // Check to see if ES.EXE exists
            if (!File.Exists(gamePath + "\\" + gameEXE))
            {
                MessageBox.Show("Cannot find "+gameEXE+". Is the game installed?", "Panic!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog("Error: " + DateTime.Now.ToString("MM/dd/yyyy, h:mm:ss tt") + " " + gameEXE + " not found in \"" + gamePath + "\\" + gameEXE+"\"");                
                Application.Exit();
                return;
            }

            // Check to make sure the batch file has been created
            if (File.Exists(_tempFilePath) == true)
            {
                // The batch file exists, so let's run it.                      
                try
                {
                    Process process = new Process();
                    try
                    {
                        process.StartInfo.FileName = _tempFilePath;
                        // CreateNoWindow only takes effect when the shell is not used to start the
                        // process, so this keeps the console window hidden.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();                        
                        // Blocks until the script, and therefore the game and shell restart, has
                        // finished. The script is only deleted after this point, while it is no
                        // longer running.
                        process.WaitForExit();
                    }
                    // Catch any error
                    catch (System.ComponentModel.Win32Exception exec)
                    {
                        String errMsg = "Error: " + exec.Message;
                        MessageBox.Show(errMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        WriteLog("Error: " + DateTime.Now.ToString("MM/dd/yyyy, h:mm:ss tt") + " " + exec.Message);
                    }

                    // Remove batch file
                    if (File.Exists(_tempFilePath) == true)
                    {
                        try
                        {
                            // Deleting the script is best effort. A leftover file is simply
                            // overwritten on the next launch.
                            File.Delete(_tempFilePath);
                        }
                            //we're going to ignore any errors and just remove the files and continue on as nothing bad has happened.
                        catch 
                        { }
                       
                    }

                    Application.Exit();
                }
                catch
                { }
            }
                // Error out with message box if file didn't get created
            else
            {
                MessageBox.Show("File creation failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        //log file handlers        
        public static FileStream fileStream;   //对文件访问相应的流变量声明
        public static StreamWriter streamWriter;//声明写流对象

        //对文件访问/写入的打开方法
        public static void OpenFile()
        {
            // An existing log is extended rather than replaced, so entries from earlier runs are
            // kept.
            if (File.Exists(ErrLog))
                fileStream = new FileStream(ErrLog, FileMode.Append, FileAccess.Write);    //创建流变量的实例
            else
                fileStream = new FileStream(ErrLog, FileMode.Create, FileAccess.Write);    //创建流变量的实例

            streamWriter = new StreamWriter(fileStream);    //创建写流对象
        }
        //对文件访问/写入的写文本日志方法
        public static void WriteLog(string strComments)
        {
            // The log is opened and closed for each entry, so the file is never held open between
            // writes.
            OpenFile();
            streamWriter.WriteLine(strComments);            //写入文件流
            CloseFile();                                    //文件访问完毕时，关闭流
        }
        //访问文件完毕时，关闭流对象
        public static void CloseFile()
        {
            streamWriter.Close();                           //关闭和结束流对象
            fileStream.Close();
        }
    }
}
