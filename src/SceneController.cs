/*
 * Runs a game launcher. On start it fetches an online version string and compares it with a local
 * version file, then either shows the play button or downloads the platform's game zip into the
 * working directory. The download coroutine writes the zip to disk and hands it to a ZipController
 * for extraction. The controller then calls back CallBackDecompress, which records the new
 * version, deletes the zip and re-enables play. The Status property keeps the play button label in
 * step with the launcher state, and PlayOnClick either starts the extracted game and quits or,
 * after a failure, reruns the version check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using UnityEngine.UI;
using TMPro;
using Ionic.Zip;

/// <summary>
/// Drives the play button label through the Status setter; only ready lets PlayOnClick start the
/// game.
/// </summary>
internal enum LauncherStatus
{
    ready,
    failed,
    downloadingGame,
    downloadingUpdate
}

[Serializable]
public enum TargetPlatform
{
    /// <summary>
    /// Chooses the download URL, the existence check (a file on window, a directory on mac) and the
    /// extraction method.
    /// </summary>
    window,
    mac
}
public class SceneController : MonoBehaviour
{
    public TargetPlatform targetPlatform;

    /// <summary>
    /// Set by the first SceneController to run Start; ZipController reaches back through it to
    /// report finished extraction and to read the target platform.
    /// </summary>
    public static SceneController instance;
    LauncherStatus _status;

    [Header("Control UI")]
    public Slider sliderProcess;                    // Processbar slider

    public TMP_Text processTxt;                       // Text Process Zip Compress
    public TMP_Text versionTxt;                       // Text version

    public GameObject btnPlay;                      // Launcher play button
    public MessageBox messageBox;
    public Button btnFixed;

    [Header("Attribute Url/Path")]
    public string UrlVersion;                       // Url Get Version
    public string UrlWinSnake;                      // Url Get Zip File For Window
    public string UrlMacSnake;                      // Url Get Zip File For Mac

    /// <summary>
    /// Holds the in-flight game download so StopDownload can abort it on quit; null when no
    /// download is running.
    /// </summary>
    UnityWebRequest webRequest = null;
    public string exeCBSGame;
    /// <summary>
    /// Filled by DownloadOnlineVersion from the response body and compared verbatim with
    /// version.txt, so text that differs even in whitespace counts as an update.
    /// </summary>
    public string onlineVersion;

    [Header("Zip/unzip")]
    public ZipController zipController;

    internal LauncherStatus Status
    {
        get => _status;
        // Each assignment rewrites the label of the first TMP_Text under btnPlay; writing _status
        // directly, as CallBackDecompress does, skips this.
        set
        {
            _status = value;
            switch (_status)
            {
                case LauncherStatus.ready:
                    btnPlay.GetComponentInChildren<TMP_Text>().text = "Play";
                    break;
                case LauncherStatus.failed:
                    btnPlay.GetComponentInChildren<TMP_Text>().text = "Update Failed - Retry";
                    break;
                case LauncherStatus.downloadingGame:
                    btnPlay.GetComponentInChildren<TMP_Text>().text = "Downloading Game";
                    break;
                case LauncherStatus.downloadingUpdate:
                    btnPlay.GetComponentInChildren<TMP_Text>().text = "Downloading Update";
                    break;
                default:
                    break;
            }
        }
    }

    public string rootPath
    {
        // All launcher paths hang off the process working directory, so they move if the launcher
        // is started from another folder.
        get
        {
            return Directory.GetCurrentDirectory();
        }
    }

    public string gameZipPath
    {
        get
        {
            return Path.Combine(rootPath, "CBS.zip");
        }
    }

    public string extractFolderPath
    {
        get
        {
            return Path.Combine(rootPath, "Games");
        }
    }

    public string pathFolderCBS {
        get
        {
            return Path.Combine(rootPath, "Games", "CBS");
        }
    }

    public string exeCBSGamePath
    {
        get
        {
            // On mac the target is checked with Directory.Exists and opened with open -a; on
            // window it is a file checked with File.Exists and started directly.
            return Path.Combine(pathFolderCBS, exeCBSGame);
        }
    }

    public string versionPath
    {
        get
        {
            return Path.Combine(rootPath, "version.txt");
        }
    }

    public string defaultVersion = "V20231123";

    // Start is called before the first frame update
    void Start()
    {
        if (instance == null)
        {
            instance = this;
        }

        // The zip and extract paths are handed over before the version request starts, because a
        // download can lead straight to extraction.
        zipController.zipFilePath = gameZipPath;
        zipController.ExtractFolderPath = extractFolderPath;

        StartCoroutine(DownloadOnlineVersion(UrlVersion));
    }

    // For Local Game Version used 
    void CheckForUpdates()
    {
        // Three outcomes: no version.txt, or no game at exeCBSGamePath, triggers a fresh install
        // showing defaultVersion; a local version that differs from onlineVersion triggers an
        // update; a match shows the play button.
        if (File.Exists(versionPath))
        {
            if (targetPlatform == TargetPlatform.window)
            {
                // Check if the Game Already Downloaded or not
                if (!File.Exists(exeCBSGamePath))
                {
                    // Install new Game if the game executable is not found
                    InstallGameFiles(false, defaultVersion);
                    return;
                }
            }
            else if (targetPlatform == TargetPlatform.mac)
            {
                // Check if the Game Already Downloaded for mac or not
                if (!Directory.Exists(exeCBSGamePath))
                {
                    // Install new Game if the game application is not found
                    InstallGameFiles(false, defaultVersion);
                    return;
                }
            }

            // Check LocalVersion
            string localVersion = File.ReadAllText(versionPath);
            versionTxt.text = localVersion;

            // Check if the Game is already update or not
            if (onlineVersion != localVersion)
            {
                InstallGameFiles(true, onlineVersion);
            }
            else
            {
                Status = LauncherStatus.ready;
                UnityEngine.Debug.Log("Game Ready to play");
                btnPlay.SetActive(true);
                // Update UI 
                processTxt.text = "";
                sliderProcess.gameObject.SetActive(false);
            }
        }
        else
        {
            // Install the game when no version file is found
            InstallGameFiles(false, defaultVersion);
        }
    }

    void StopDownload()
    {
        // After abort and dispose the field is nulled, so a second call, or a call with no
        // download running, does nothing.
        if (webRequest != null)
        {
            webRequest.Abort();
            webRequest.Dispose();
            webRequest = null;
            UnityEngine.Debug.Log("Download aborted");
        }
    }

    private void OnApplicationQuit()
    {
        StopDownload();
    }

    // Update is called once per frame
    void Update()
    {
        // While extraction runs, the extractor's Content replaces the download text; ZipController
        // clears startExtract when extraction ends.
        if (zipController.startExtract)
            processTxt.text = zipController.Content;
    }

    private void FixedUpdate()
    {
        // Keeps the progress text blank whenever the launcher is ready, wiping any leftover
        // download or extraction text.
        if (_status == LauncherStatus.ready)
        {
            processTxt.text = "";
        }
    }

    IEnumerator DownloadOnlineVersion(string url)
    {
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            // On failure only the message box reports it; CheckForUpdates is not reached, so the
            // play button is not enabled from here.
            if (www.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.LogError("Download failed: " + www.error);
                messageBox.Show("Download failed: " + www.error);
                yield break;
            }
            else
            {
                onlineVersion = www.downloadHandler.text;
                UnityEngine.Debug.Log(onlineVersion);
                CheckForUpdates();
            }
        }
    }

    IEnumerator DownloadFile(string url)
    {
        btnFixed.interactable = false;
        sliderProcess.gameObject.SetActive(true);
        processTxt.gameObject.SetActive(true);

        webRequest = UnityWebRequest.Get(url);
        webRequest.useHttpContinue = true;
        // DownloadHandlerFile streams the body straight to gameZipPath instead of buffering it in
        // memory.
        webRequest.downloadHandler = new DownloadHandlerFile(gameZipPath);      // New Download Create

        webRequest.SendWebRequest();

        // Polled once per frame; downloadProgress runs 0 to 1, so 0.456 sets the slider to 0.456
        // and the text to Downloading...45% after the int cast truncates 45.6.
        while (!webRequest.isDone)
        {
            sliderProcess.value = webRequest.downloadProgress;
            processTxt.text = "Downloading..." + (int)(webRequest.downloadProgress * 100) + "%";
            yield return null;
        }

        // Failure re-enables the fix button and drops the request so StopDownload has nothing left
        // to abort; the label becomes Update Failed - Retry, which PlayOnClick treats as a cue to
        // recheck.
        if (webRequest.result != UnityWebRequest.Result.Success)
        {
            Status = LauncherStatus.failed;
            messageBox.Show("Error installing game files: " + webRequest.error);
            btnFixed.interactable = true;
            webRequest.Dispose();
            webRequest = null;
        }
        else
        {
            UnityEngine.Debug.Log(webRequest.downloadHandler.isDone);

            sliderProcess.value = sliderProcess.maxValue;
            processTxt.text = "Extracting Game....";
            // Raised before extraction so Update starts showing the extractor's Content; both
            // extraction methods are async void and return here at their first await, and
            // completion arrives later through CallBackDecompress.
            zipController.startExtract = true;
            if (targetPlatform == TargetPlatform.window)
            {
                zipController.DecompressZipFile();
            }
            else if (targetPlatform == TargetPlatform.mac)
            {
                zipController.UnzipFileMacOS();
            }

            webRequest.Dispose();
            webRequest = null;
        }
    }

    // Install Game
    public void InstallGameFiles(bool isUpdate, string version)
    {
        // An update keeps the local version on screen; a fresh install shows the version passed in
        // until CallBackDecompress replaces it with onlineVersion.
        if (isUpdate)
        {
            Status = LauncherStatus.downloadingUpdate;
        }
        else
        {
            Status = LauncherStatus.downloadingGame;
            versionTxt.text = version;
        }
       
        if(targetPlatform == TargetPlatform.window)
        {
            StartCoroutine(DownloadFile(UrlWinSnake));
        }
        else if(targetPlatform == TargetPlatform.mac)
        {
            StartCoroutine(DownloadFile(UrlMacSnake));
        }
    }

    public void CallBackDecompress()
    {
        // Runs after extraction on either platform. It sets the field rather than Status, so the
        // label is written by hand below, and version.txt receives onlineVersion for the next
        // comparison.
        _status = LauncherStatus.ready;
        versionTxt.text = onlineVersion;

        // Write local version to launcher version file
        File.WriteAllText(versionPath, versionTxt.text);
        // The zip is removed once extracted, so every later install or repair downloads it again.
        File.Delete(gameZipPath);
        sliderProcess.gameObject.SetActive(false);
        btnPlay.GetComponentInChildren<TMP_Text>().text = "Play";
        btnPlay.SetActive(true);
        btnFixed.interactable = true;
    }

    // Call Play by Button (Launcher)
    public void PlayOnClick()
    {
        if (targetPlatform == TargetPlatform.window)
        {
            // Launches only when the executable exists and the state is ready; the working
            // directory is set to the game folder, then the launcher quits.
            if (File.Exists(exeCBSGamePath) && Status == LauncherStatus.ready)
            {
                // Play game
                UnityEngine.Debug.Log(exeCBSGamePath);
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo(exeCBSGamePath)
                    {
                        WorkingDirectory = pathFolderCBS
                    }
                };
                process.Start();

                Application.Quit();
            }
            else
            {
                // Any other state, such as a running download, leaves the click without effect;
                // after a failure the check reruns with the onlineVersion fetched earlier.
                if (Status == LauncherStatus.failed)
                {
                    // Check again for download update
                    CheckForUpdates();
                }
            }
        }
        else if (targetPlatform == TargetPlatform.mac)
        {
            if (Directory.Exists(exeCBSGamePath) && Status == LauncherStatus.ready)
            {
                try
                {
                    // The path goes through EscapeArgument so it stays one quoted argument to open
                    // -a; if launching throws, the message box shows the error and the launcher
                    // stays open.
                    Process.Start("open", "-a \"" + ZipController.EscapeArgument(exeCBSGamePath) + "\"");
                    Application.Quit();
                }
                catch(Exception e)
                {
                    UnityEngine.Debug.Log(e.Message);
                    messageBox.Show(e.Message);
                }
            }
            else
            {
                if (Status == LauncherStatus.failed)
                {
                    // Check again for download update
                    CheckForUpdates();
                }
            }
        }
    }
    
    public void FixedGameCBS()
    {
        // Deleting version.txt sends CheckForUpdates down the fresh-install path once the online
        // version is fetched again, so the whole game is downloaded and extracted anew.
        if (File.Exists(versionPath))
            File.Delete(versionPath);

        btnPlay.SetActive(false);
        StartCoroutine(DownloadOnlineVersion(UrlVersion));

    }
}
