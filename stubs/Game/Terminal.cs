// Stand-in for the game's console and text services: console commands, the typed-line runner, translations and named input buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public static bool m_terminalInitialized;

    [NonSerialized] public readonly List<string> m_chatBuffer = new();

    protected virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the available commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context.AddString($"{command.Command} - {command.Description}");
        });
    }

    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Args.Length == 0) return false;
        AddString("> " + args.FullLine);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args.Args[0]);
            return false;
        }

        // This stub runs every registered command and ignores the IsCheat, IsNetwork, OnlyServer
        // and AllowInDevBuild flags, while the game refuses cheat commands unless its dev commands
        // are switched on.
        command.RunAction(args);
        return true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public partial class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    public readonly Dictionary<string, string> m_translations = new();

    private static readonly Regex Token = new(@"\$\w+");

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // "$KEY_<button>" reads as the key bound to the button.
        return Token.Replace(text, match => m_translations.TryGetValue(match.Value.Substring(1), out string word) ? word
            : match.Value.StartsWith("$KEY_", StringComparison.Ordinal) ? ZInput.instance.GetBoundKeyString(match.Value.Substring(5))
            : match.Value);
    }
}

public partial class ZInput
{
    private sealed class ButtonState
    {
        public bool Held;
        public int DownFrame = int.MinValue;
        public bool Reset;
    }

    private static ZInput s_instance;
    private static readonly Dictionary<string, ButtonState> buttons = new();
    private static bool gamepadActive;

    public static ZInput instance => s_instance ??= new ZInput();

    public readonly Dictionary<string, string> m_boundKeys = new() { ["Use"] = "E" };

    private static ButtonState State(string name)
    {
        if (!buttons.TryGetValue(name, out ButtonState state)) buttons[name] = state = new ButtonState();
        return state;
    }

    // The host presses a named button; it counts as gone down during this frame and the next tick.
    public static void Press(string name)
    {
        ButtonState state = State(name);
        if (state.Held) return;
        state.Held = true;
        state.Reset = false;
        state.DownFrame = Time.frameCount;
    }

    public static void Release(string name) => State(name).Held = false;

    public static void SetGamepadActive(bool active) => gamepadActive = active;

    public static bool IsGamepadActive() => gamepadActive;

    public static bool GetButton(string name) => name != null && buttons.TryGetValue(name, out ButtonState state) && state.Held;

    /// <summary>
    /// This stub reports the press on two frames, the frame of the press and the one after it,
    /// while the game's GetButtonDown holds only on the frame the button went down.
    /// </summary>
    public static bool GetButtonDown(string name)
        => name != null && buttons.TryGetValue(name, out ButtonState state) && state.Held && !state.Reset
           && Time.frameCount - state.DownFrame is 0 or 1;

    public static void ResetButtonStatus(string name)
    {
        if (name != null && buttons.TryGetValue(name, out ButtonState state)) state.Reset = true;
    }

    public string GetBoundKeyString(string name)
    {
        if (m_boundKeys.TryGetValue(name, out string key)) return key;
        return name.StartsWith("Joy", StringComparison.Ordinal) ? name.Substring(3) : name;
    }
}
