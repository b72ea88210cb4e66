/*
 * Packs and unpacks the game archive and reports progress through two public fields, Content and
 * Process, which Update copies onto optional UI elements each frame. On window the archive is
 * handled in-process with Ionic.Zip on a worker thread; on mac the zip and unzip command-line
 * tools run as child processes and their output lines become Content. Both extraction paths clear
 * startExtract, which SceneController watches to decide whether to show Content, and then call
 * SceneController.instance.CallBackDecompress. SceneController sets the zip and extract paths
 * before any of this runs.
 */
using UnityEngine;
using System.IO;
using UnityEngine.UI;
using TMPro;
using Ionic.Zip;
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using ZipFile = Ionic.Zip.ZipFile;

public class ZipController : MonoBehaviour
{
    public string sourceFolderPath = "ZipSource"; // path source folder 
    public string zipFilePath = "ZipSource.zip";  // path out put zip folder
    public string ExtractFolderPath = "ZipExtract";  // path to extract executes zip folder

    public string Content;
    /// <summary>
    /// A percentage from 0 to 100, written from worker threads by the Ionic.Zip progress handlers
    /// and read in Update.
    /// </summary>
    public float Process;

    public Text ContentUI;
    public Transform ProcessUI;
    public Slider Slider;

    public bool startExtract = false;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (ContentUI != null)
        {
            ContentUI.text = Content;
        }

        if (ProcessUI != null)
        {
            // Scales the bar's width by Process: 25 becomes an x scale of 0.25.
            ProcessUI.localScale = new Vector3(Process / 100, 1, 1);
        }

        // The slider is driven only on window, with Process/100, so 25 sets it to 0.25.
        if(Slider != null && SceneController.instance.targetPlatform == TargetPlatform.window)
        {
            Slider.value = (Process / 100);
        }
    }

    // Escapes a value for use inside a double-quoted process argument
    internal static string EscapeArgument(string value)
    {
        // Null yields an empty string. Backslashes are doubled before quotes get their escape, so
        // the added escape backslashes are not doubled again; ab"c becomes ab\"c.
        if (value == null)
            return "";
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    public async void CompressFolder()
    {
        await ZipAsync();
    }

    private async Task ZipAsync()
    {
        // Runs on a thread-pool thread so saving does not stall frames.
        await Task.Run(() =>
        {
            using (ZipFile zip = new ZipFile())
            {
                zip.SaveProgress += (sender, e) =>
                {
                    if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
                    {
                        // Fires before each entry is written: with 3 of 12 entries saved, Process
                        // is 25 and Content reads Compressing: 25%.
                        Process = ((float)e.EntriesSaved / e.EntriesTotal) * 100;
                        Content = string.Format("Compressing: {0}%", Process);
                    }
                };

                zip.AddDirectory(sourceFolderPath);
                zip.Save(zipFilePath);
            }
        });
    }

    public async void DecompressZipFile()
    {
        UnityEngine.Debug.Log("Start Decompress");
        await UnzipAsync();
        // Completion is reported only if a SceneController has registered itself; extraction
        // finishes either way.
        if (SceneController.instance != null)
        {
            SceneController.instance.CallBackDecompress();
        }
    }

    private async Task UnzipAsync()
    {
         await Task.Run(()=>
         {
             // Check the Game folder if already downloaded to remove old version game file and extract new version game file
             if (Directory.Exists(ExtractFolderPath))
             {
                 // The whole extract folder is removed first so files from the old version cannot
                 // linger beside the new ones.
                 Directory.Delete(ExtractFolderPath, true);
             }
             using (ZipFile zip = ZipFile.Read(zipFilePath))
             {
                 zip.ExtractProgress += (sender, e) =>
                 {
                     if (e.EventType == ZipProgressEventType.Extracting_EntryBytesWritten)
                     {
                         // Progress is per entry, not for the whole archive: 512 of 2048 bytes of
                         // the current file gives 25, and it restarts with each entry.
                         Process = ((float)e.BytesTransferred / e.TotalBytesToTransfer) * 100;
                         Content = "Extracting: " + e.CurrentEntry.FileName;
                     }
                 };
                 zip.ExtractAll(ExtractFolderPath);
             }
             UnityEngine.Debug.Log("end Decompress");
             startExtract = false;
         });
    }

    public void ZipFolderMacOS()
    {
        // Runs zip -r synchronously: WaitForExit blocks the calling thread until the tool ends,
        // unlike the unzip path, which is wrapped in Task.Run.
        System.Diagnostics.Process process = new System.Diagnostics.Process();
        ProcessStartInfo processStartInfo = new ProcessStartInfo();
        processStartInfo.FileName = "zip";
        processStartInfo.Arguments = "-r \"" + EscapeArgument(zipFilePath) + "\" \"" + EscapeArgument(sourceFolderPath) + "\"";
        processStartInfo.RedirectStandardOutput = true;
        processStartInfo.RedirectStandardError = true;
        // Redirecting output needs UseShellExecute off; each line read asynchronously overwrites
        // Content, so only the latest line is visible.
        processStartInfo.UseShellExecute = false;
        processStartInfo.CreateNoWindow = true;
        process.StartInfo = processStartInfo;

        using (process)
        {
            process.OutputDataReceived += (sender, e) =>
            {
                Content = "Output: " + e.Data;
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                Content = "Error: " + e.Data;
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            Content = "Complete";
        }
    }

    public async void UnzipFileMacOS()
    {
        await TaskUnzipFileMacOS();

        if (SceneController.instance != null)
        {
            SceneController.instance.CallBackDecompress();
        }
    }

    async Task TaskUnzipFileMacOS()
    {
        await Task.Run(() =>
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = "unzip";
            // -o overwrites existing files without prompting and -d sets the target folder; unlike
            // UnzipAsync, the extract folder is not cleared first.
            processStartInfo.Arguments = "-o \"" + EscapeArgument(zipFilePath) + "\" -d \"" + EscapeArgument(ExtractFolderPath) + "\"";
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;
            process.StartInfo = processStartInfo;

            using (process)
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    Content = "Output: " + e.Data;
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    Content = "Error: " + e.Data;
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                Content = "Complete";
                // Clearing startExtract here stops SceneController from showing Content; Process
                // is not updated anywhere on this path.
                startExtract = false;
            }
        });
    }
}
