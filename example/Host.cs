// Does the engine's part for the launcher: builds its scene with the inspector's values from the
// command line, runs the frame loop until Quit, prints what the screen shows and takes typed clicks.
using System;
using System.Collections.Concurrent;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    // args: window|mac, version URL, game zip URL for Windows, for Mac, the game's executable name
    static SceneController BuildScene(string[] args)
    {
        GameObject launcher = new GameObject("Launcher");
        SceneController controller = launcher.AddComponent<SceneController>();
        controller.zipController = launcher.AddComponent<ZipController>();
        controller.targetPlatform = Enum.Parse<TargetPlatform>(args[0]);
        controller.UrlVersion = args[1];
        controller.UrlWinSnake = args[2];
        controller.UrlMacSnake = args[3];
        controller.exeCBSGame = args[4];

        controller.sliderProcess = new GameObject("Progress").AddComponent<Slider>();
        controller.zipController.Slider = controller.sliderProcess;
        controller.processTxt = new GameObject("ProcessText").AddComponent<TMP_Text>();
        controller.versionTxt = new GameObject("VersionText").AddComponent<TMP_Text>();
        controller.btnPlay = new GameObject("Play");
        controller.btnPlay.AddComponent<Button>();
        controller.btnPlay.AddComponent<TMP_Text>();
        controller.btnPlay.SetActive(false);
        controller.btnFixed = new GameObject("Fix").AddComponent<Button>();
        controller.messageBox = new GameObject("MessageBox").AddComponent<MessageBox>();
        controller.messageBox.message = controller.messageBox.gameObject.AddComponent<Text>();
        controller.messageBox.gameObject.SetActive(false);
        return controller;
    }

    // The scene and the console that shows it and takes its clicks
    public static ConsoleScreen Open(string[] args)
    {
        ConsoleScreen screen = new GameObject("Console").AddComponent<ConsoleScreen>();
        screen.controller = BuildScene(args);
        return screen;
    }

    static void Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: <window|mac> <version url> <windows zip url> <mac zip url> <game executable>");
            Environment.Exit(2);
        }
        ConsoleScreen screen = Open(args);
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                screen.clicks.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();
        Application.Run();
    }
}

// Carries out the typed clicks on the loop and prints a line each time the screen changes
public class ConsoleScreen : MonoBehaviour
{
    public SceneController controller;
    public readonly ConcurrentQueue<string> clicks = new ConcurrentQueue<string>();
    string shown;

    void Update()
    {
        while (clicks.TryDequeue(out string click))
        {
            if (click == "play")
                controller.PlayOnClick();
            else if (click == "fix")
            {
                // A button that is not interactable takes no click
                if (controller.btnFixed.interactable)
                    controller.FixedGameCBS();
            }
            else if (click == "close")
                controller.messageBox.Close();
            else if (click == "compress" && controller.targetPlatform == TargetPlatform.window)
                controller.zipController.CompressFolder();
            else if (click == "compress")
                controller.zipController.ZipFolderMacOS();
            else if (click == "quit")
                Application.Quit();
            else
                Console.Error.WriteLine("clicks: play, fix, close, compress, quit");
        }

        GameObject box = controller.messageBox.gameObject;
        string screen = string.Format("[Play: {0}{1}] version: {2} | {3} | slider: {4:0.00}{5}{6}",
            controller.btnPlay.GetComponentInChildren<TMP_Text>().text, controller.btnPlay.activeSelf ? "" : " (hidden)",
            controller.versionTxt.text, controller.processTxt.text, controller.sliderProcess.value,
            box.activeSelf ? " | message: " + controller.messageBox.message.text : "",
            controller.btnFixed.interactable ? "" : " | Fix disabled");
        if (screen != shown)
            Console.WriteLine(shown = screen);
    }
}
