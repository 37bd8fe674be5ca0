using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModNet.Tests
{
    // This test process is Alice's PC: the example program started with emotes 1.0.0 and TestTools
    // on in her config file, once, as BepInEx loads a plug-in once. Its output is kept to be read.
    public static class Pc
    {
        public static readonly string Steam = Directory.CreateTempSubdirectory("steam").FullName;
        private static readonly StringBuilder Out = new StringBuilder();
        private static int _mark;

        static Pc()
        {
            string config = Directory.CreateTempSubdirectory("config").FullName;
            File.WriteAllText(Path.Combine(config, "com.belretec.modnet.cfg"), "[Debug]\nTestTools = true\n");
            Console.SetOut(TextWriter.Synchronized(new StringWriter(Out)));
            Program.Start(new[] { "--name", "Alice", "--mods", "com.belretec.emotes=1.0.0", "--config", config, "--steam", Steam });
        }

        public static string All { get { lock (Out) return Out.ToString(); } }
        // What was printed since the current test began.
        public static string Log => All.Substring(_mark);

        // Back in the main menu with the settings of the config file, for the next test.
        public static void Begin()
        {
            Run("quit");
            foreach (string s in new[] { "General.Enabled true", "General.CheckModsOnJoin true", "Debug.LogTraffic false", "Debug.TestTools true" })
                Run("set " + s);
            Until(() => !ModNetApi.IsMultiplayer, 2);
            lock (Out) _mark = Out.Length;
        }

        public static void Run(string command) => Program.Run(command);

        // Runs frames until done() holds or the time is up; returns done().
        public static bool Until(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { PlayerLoop.Step(); Thread.Sleep(10); }
            return done();
        }

        public static ulong Host()
        {
            Run("host");
            Assert.True(Until(() => ModNetApi.Ready));
            return SteamManager.instance.CurrentLobby.Value.Id.Value;
        }
    }

    // Another PC: the example program as a child process, sharing the Steam folder.
    public sealed class Child : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _out = new StringBuilder();

        public Child(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            start.ArgumentList.Add("--steam");
            start.ArgumentList.Add(Pc.Steam);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        // A PC that joins the lobby as soon as it has started.
        public static Child Joining(ulong lobby, params string[] args)
        {
            var c = new Child(args);
            c.Run("join " + lobby);
            return c;
        }

        // Hosts a game; returns the lobby id it prints.
        public ulong Host()
        {
            Run("host");
            Match m = null;
            Assert.True(Pc.Until(() => (m = Regex.Match(Log, @"Lobby: (\d+)")).Success));
            return ulong.Parse(m.Groups[1].Value);
        }

        public string Log { get { lock (_out) return _out.ToString(); } }
        public void Run(string command) => _process.StandardInput.WriteLine(command);

        public void Dispose()
        {
            if (!_process.HasExited) { Run("quit"); if (!_process.WaitForExit(3000)) _process.Kill(); }
        }
    }

    public abstract class PcTest
    {
        protected PcTest() => Pc.Begin();
    }
}
