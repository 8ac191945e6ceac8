/*
 * Starts a lobby server process when Stage is first used and points the game at it through the
 * http_proxy variable. It gives tests helpers to load scenes, pump frames until a condition holds,
 * pick free ports and capture console output. Window runs the example as a separate process,
 * feeding it typed actions and matching its output in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every test class runs in this collection, which ends the lobby stand-ins that the tests started.
[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameCollection.Lobbies>
{
	public class Lobbies : IDisposable
	{
		public void Dispose() => Stage.Lobbies.ForEach(p => p.Kill());
	}
}

// Runs the game on the stand-in engine inside the test, with the example's scenes and a lobby stand-in
// that the game reaches through http_proxy, as the README's start does.
public static class Stage
{
	/// <summary>
	/// Names the folder above the output folder, for example Debug for bin/Debug/net10.0/, so the
	/// lobby is launched from the same configuration.
	/// </summary>
	static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
	public static readonly List<Process> Lobbies = new List<Process>();
	/// <summary>
	/// Static initializers run in textual order before the constructor body. So Configuration and
	/// Lobbies exist when StartLobby runs, and the port is known before http_proxy is built.
	/// </summary>
	public static readonly int LobbyPort = StartLobby();

	static Stage()
	{
		Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + LobbyPort);
		Scenes.Register();
	}

	public static int StartLobby()
	{
		string root = AppDomain.CurrentDomain.BaseDirectory;
		// Climbs to the folder holding Game.sln; if no ancestor has it, root becomes null and
		// Path.Combine throws.
		while (!File.Exists(Path.Combine(root, "Game.sln")))
		{
			root = Path.GetDirectoryName(root);
		}
		int port = FreePort();
		var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(root, "stubs", "LobbyServer", "bin", Configuration, "net10.0", "LobbyServer.dll")}\" {port}")
		{
			UseShellExecute = false,
			RedirectStandardOutput = true
		});
		Lobbies.Add(process);
		// Blocks until the lobby prints its first line, so it is up before any test uses the port;
		// the background reader keeps draining the output so a full pipe never stalls the lobby.
		process.StandardOutput.ReadLine();
		new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
		return port;
	}

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// A condition that is already true returns with no frame; otherwise each pass runs one frame
	/// and sleeps 1 ms, failing after 10 seconds by default.
	/// </summary>
	public static void Until(Func<bool> condition, double seconds = 10)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (!condition())
		{
			Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
			Engine.Frame();
			Thread.Sleep(1);
		}
	}

	public static void Frames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			Engine.Frame();
		}
	}

	public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

	public static void Open(string scene)
	{
		if (Find<NetworkManager>() != null)
		{
			NetworkManager.CloseConnections();
		}
		Engine.Reset();
		SceneManager.LoadSceneAsync(scene);
		// Two frames let the asynchronous load finish before callers search the new scene.
		Frames(2);
	}

	public static void OpenMainMenu()
	{
		Open("MainMenu_1");
		// The menu counts as ready only once NetworkManager knows its own address.
		Until(() => NetworkManager.MyIP != null);
	}

	// What the game logs while the action runs.
	public static string Log(Action action)
	{
		// Restored in finally, so the console is put back even when the action throws.
		TextWriter console = Console.Out;
		var log = new StringWriter();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return log.ToString();
	}
}

// One game window: a process of the example, driven by typed actions as a user would.
public sealed class Window : IDisposable
{
	readonly Process process;
	readonly StringBuilder output = new StringBuilder();
	int read;

	public Window(int lobbyPort, string scene = "")
	{
		var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + " " + scene)
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true
		};
		start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + lobbyPort;
		process = Process.Start(start);
		// Lines arrive on another thread, so both the appends and Expect lock the builder.
		process.OutputDataReceived += (sender, e) =>
		{
			lock (output)
			{
				output.AppendLine(e.Data);
			}
		};
		process.BeginOutputReadLine();
		Expect("[Engine] Loaded scene");
	}

	public void Say(params string[] actions)
	{
		foreach (string action in actions)
		{
			process.StandardInput.WriteLine(action);
		}
		process.StandardInput.Flush();
	}

	// Waits until the window prints the text after what was already expected, and returns what came before it.
	public string Expect(string text, double seconds = 20)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (true)
		{
			lock (output)
			{
				string all = output.ToString();
				// read marks the end of the last match: with output abcXYZ and read 0,
				// Expect("XYZ") returns abc and sets read to 6.
				int at = all.IndexOf(text, read, StringComparison.Ordinal);
				if (at >= 0)
				{
					string before = all.Substring(read, at - read);
					read = at + text.Length;
					return before;
				}
				if (clock.Elapsed.TotalSeconds > seconds)
				{
					throw new Xunit.Sdk.XunitException("Expected \"" + text + "\" in:\n" + all.Substring(Math.Max(0, all.Length - 3000)));
				}
			}
			Thread.Sleep(20);
		}
	}

	public string Show()
	{
		Say("show");
		Expect("---- screen ----");
		return Expect("----------------");
	}

	public void ExpectExit()
	{
		if (!process.WaitForExit(10000))
		{
			throw new Xunit.Sdk.XunitException("Still running after:\n" + output.ToString().Substring(Math.Max(0, output.Length - 3000)));
		}
	}

	public void Dispose()
	{
		if (!process.HasExited)
		{
			process.Kill();
			process.WaitForExit(5000);
		}
	}
}
