using System;
using System.Collections;
using System.IO;

namespace Telravio.Core
{
	public delegate void OnConfigurationChangeDelegate(IConfiguration configuration, object arg);

	/// <summary>
	/// Read access to settings.
	/// </summary>
	public interface IConfiguration
	{
		bool ContainsKey(string key);
		string GetString(string key);
	}

	/// <summary>
	/// The settings of the file telravio.config (or the file named by the environment variable
	/// TELRAVIO_CONFIG): one key=value a line, '#' starts a comment. The file is read again when it
	/// changes, and OnChange is raised.
	/// </summary>
	public class Configuration : IConfiguration
	{
		static Configuration instance;
		Hashtable values = new Hashtable();
		string path;
		FileSystemWatcher watcher;

		public event OnConfigurationChangeDelegate OnChange;

		public static Configuration Instance
		{
			get
			{
				lock (typeof(Configuration))
				{
					if (instance == null) instance = new Configuration();
					return instance;
				}
			}
		}

		private Configuration()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			path = Environment.GetEnvironmentVariable("TELRAVIO_CONFIG");
			if (path == null) path = Path.Combine(dir, "telravio.config");
			if (!File.Exists(path)) path = Path.Combine(Path.Combine(dir, "bin"), "telravio.config");
			path = Path.GetFullPath(path);
			Load();
			watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
			watcher.Changed += new FileSystemEventHandler(FileChanged);
			watcher.Created += new FileSystemEventHandler(FileChanged);
			watcher.Renamed += new RenamedEventHandler(FileChanged);
			watcher.EnableRaisingEvents = true;
		}

		private void Load()
		{
			Hashtable h = new Hashtable();
			foreach (string line in File.ReadAllLines(path))
			{
				int i = line.IndexOf('=');
				if (i > 0 && !line.TrimStart().StartsWith("#")) h[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
			}
			values = h;
		}

		private void FileChanged(object sender, FileSystemEventArgs e)
		{
			try
			{
				// lets the writer finish before the file is read
				System.Threading.Thread.Sleep(200);
				Load();
			}
			catch (IOException)
			{
				// still being written; the next change event reads it
				return;
			}
			if (OnChange != null) OnChange(this, null);
		}

		public bool ContainsKey(string key)
		{
			return values.ContainsKey(key);
		}

		public string GetString(string key)
		{
			return (string)values[key];
		}
	}
}
