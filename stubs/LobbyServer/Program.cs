// Stand-in of the game's lobby web server (GetLobbyEntries.php, SetLobbyEntries.php and LobbySQLinjection.php
// over a SQL database) and of the public-IP page; not the real servers. It runs the game's schema, src/lobby.sql,
// on an in-memory SQLite database. The game reaches it as its HTTP proxy: http_proxy=http://127.0.0.1:PORT.
// Usage: LobbyServer PORT
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lobby.sql")));

var listener = new HttpListener();
listener.Prefixes.Add($"http://*:{args[0]}/");
listener.Start();
Console.WriteLine("Lobby stand-in listening on port " + args[0]);

while (true)
{
	HttpListenerContext context = listener.GetContext();
	string answer;
	try
	{
		answer = Answer(context.Request);
	}
	catch (SqliteException e)
	{
		answer = "Error: " + e.Message;
	}
	Console.WriteLine(context.Request.Url + " -> " + answer);
	byte[] body = Encoding.UTF8.GetBytes(answer);
	context.Response.ContentType = "text/html; charset=utf-8";
	context.Response.OutputStream.Write(body);
	context.Response.Close();
}

string Answer(HttpListenerRequest request)
{
	if (request.Url.Host.StartsWith("checkip"))
	{
		IPAddress caller = request.RemoteEndPoint.Address;
		return "<html><head><title>Current IP Check</title></head><body>Current IP Address: " + (caller.IsIPv4MappedToIPv6 ? caller.MapToIPv4() : caller) + "</body></html>";
	}
	Dictionary<string, string> form = Form(request);
	switch (request.Url.AbsolutePath)
	{
		case "/SetLobbyEntries.php":
			Run(form["sql"]);
			return "1";
		case "/LobbySQLinjection.php":
			return Query(form["sql"]);
		case "/GetLobbyEntries.php":
			return Query($"SELECT {form["sel"]} FROM {form["table"]} WHERE {form["condition"]}");
		default:
			return "Not found";
	}
}

void Run(string sql)
{
	using SqliteCommand command = db.CreateCommand();
	command.CommandText = sql;
	command.ExecuteNonQuery();
}

// Each row as its values, each followed by <:>, each row followed by <|>; 0 when there is no row.
string Query(string sql)
{
	using SqliteCommand command = db.CreateCommand();
	command.CommandText = sql;
	using SqliteDataReader reader = command.ExecuteReader();
	var rows = new StringBuilder();
	while (reader.Read())
	{
		for (int i = 0; i < reader.FieldCount; i++)
		{
			rows.Append(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).Append("<:>");
		}
		rows.Append("<|>");
	}
	return rows.Length == 0 ? "0" : rows.ToString();
}

// The fields of a multipart/form-data body.
static Dictionary<string, string> Form(HttpListenerRequest request)
{
	var form = new Dictionary<string, string>();
	string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
	Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
	if (!boundary.Success)
	{
		return form;
	}
	foreach (string part in body.Split("--" + boundary.Groups[1].Value))
	{
		int start = part.IndexOf("\r\n\r\n");
		Match name = Regex.Match(part, "name=\"?([^\";\r\n]+)");
		if (start >= 0 && name.Success && name.Index < start)
		{
			string value = part.Substring(start + 4);
			form[name.Groups[1].Value] = value.EndsWith("\r\n") ? value[..^2] : value;
		}
	}
	return form;
}
