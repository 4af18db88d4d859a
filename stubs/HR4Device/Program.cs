// Stand-in for the HR4 handheld reader, so that HRUpdater's device jobs can run on Linux. It sits
// on one end of a pty pair (socat) standing for the reader's USB serial line, answers the binary
// framed protocol from its own state, and serves HTTP GET/POST /FILE/<name> from a folder.
// Usage: HR4Device <pty> <folder> [--unit-type N] [--software A.B.C] [--hardware A.B.C]
//                  [--fs-version HEX] [--status running|charging|restoring]
using System.Text;

const byte STX = 0x02, ETX = 0x03, DLE = 0x10;
const byte StatusRunning = 2, StatusRestoring = 4, StatusCharging = 5;

if (args.Length < 2 || args.Length % 2 != 0)
{
    Console.Error.WriteLine("usage: HR4Device <pty> <folder> [--unit-type N] [--software A.B.C] [--hardware A.B.C] [--fs-version HEX] [--status running|charging|restoring]");
    return 2;
}
string folder = args[1];
byte unitType = 1, fileSystemVersion = 0, status = StatusRunning;
byte[] software = { 1, 0, 0 }, hardware = { 1, 0, 0 };
for (int i = 2; i < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--unit-type": unitType = byte.Parse(value); break;
        case "--software": software = value.Split('.').Select(byte.Parse).ToArray(); break;
        case "--hardware": hardware = value.Split('.').Select(byte.Parse).ToArray(); break;
        case "--fs-version": fileSystemVersion = Convert.ToByte(value, 16); break;
        case "--status": status = value == "charging" ? StatusCharging : value == "restoring" ? StatusRestoring : StatusRunning; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

Directory.CreateDirectory(folder);
using var input = new BufferedStream(new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1));
using var output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
Console.WriteLine("ready on " + args[0] + ", status " + status);

int first;
while ((first = input.ReadByte()) >= 0)
{
    if (first == STX)
        HandleFrame();
    else if (first == 'G' || first == 'P')
        HandleHttp((char)first + ReadLine());
}
return 0;

int Next()
{
    int b = input.ReadByte();
    return b >= 0 ? b : throw new EndOfStreamException();
}

// Reads a frame up to its unescaped ETX; the last byte before it is the checksum.
void HandleFrame()
{
    var bytes = new List<byte>();
    for (int b = Next(); b != ETX; b = Next())
        bytes.Add((byte)(b == DLE ? Next() : b));
    if (bytes.Count < 2 || bytes.Sum(b => b) % 256 != 0)
    {
        Console.WriteLine("frame dropped: bad checksum or length");
        return;
    }
    byte[] payload = bytes.Take(bytes.Count - 1).ToArray();
    byte[]? reply = Answer(payload);
    Console.WriteLine("command " + BitConverter.ToString(payload) + (reply == null ? ": no answer" : ": " + BitConverter.ToString(reply)));
    if (reply != null)
        Send(Frame(reply));
}

byte[]? Answer(byte[] command)
{
    byte sub = command.Length > 1 ? command[1] : (byte)0;
    switch (command[0])
    {
        case 0x13:
            return new byte[] { 0x13, status };
        case 0x15:
            if (status == StatusCharging)
                status = StatusRunning;
            return new byte[] { 0x15 };
        case 0x85:
            if (status == StatusRestoring)
                status = StatusRunning;
            return new byte[] { 0x85 };
        case 0x01:
            return new byte[] { 0x01, unitType };
        case 0x00:
            byte[] version = sub == 0x01 ? software : hardware;
            return new byte[] { 0x00, sub }.Concat(version).ToArray();
        case 0x83:
            return new byte[] { fileSystemVersion };
        case 0x82 when sub == 0x00:
            Console.WriteLine("switching to DFU mode");
            return new byte[] { 0x82, 0x00 };
        case 0x82 when sub == 0x01:
            string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray()!;
            byte[] name = Encoding.UTF8.GetBytes(files.FirstOrDefault() ?? "");
            return new byte[] { 0x82, 0x01, 0x00, (byte)files.Length }.Concat(name).Append((byte)0).ToArray();
        case 0x14:
            return new byte[] { 0x14, 0x00, command[2] };
        default:
            return null;
    }
}

byte[] Frame(byte[] payload)
{
    var frame = new List<byte> { STX };
    byte checksum = (byte)(256 - payload.Sum(b => b) % 256);
    foreach (byte b in payload.Append(checksum))
    {
        if (b == STX || b == ETX || b == DLE)
            frame.Add(DLE);
        frame.Add(b);
    }
    frame.Add(ETX);
    return frame.ToArray();
}

void HandleHttp(string requestLine)
{
    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (string line = ReadLine(); line.Length > 0; line = ReadLine())
    {
        int colon = line.IndexOf(':');
        if (colon > 0)
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
    }
    string[] parts = requestLine.Split(' ');
    string path = parts.Length > 1 && parts[1].StartsWith("/FILE/") ? Path.Combine(folder, Path.GetFileName(parts[1][6..])) : "";
    Console.WriteLine(requestLine);
    if (parts[0] == "GET" && File.Exists(path))
    {
        Respond("200 OK", File.ReadAllBytes(path));
    }
    else if (parts[0] == "POST" && path != "" && headers.TryGetValue("Content-Length", out string? length))
    {
        byte[] body = new byte[int.Parse(length)];
        for (int i = 0; i < body.Length; i++)
            body[i] = (byte)Next();
        File.WriteAllBytes(path, body);
        Respond("200 OK", Array.Empty<byte>());
    }
    else
    {
        Respond(parts[0] == "GET" ? "404 Not Found" : "400 Bad Request", Array.Empty<byte>());
    }
}

void Respond(string status, byte[] body)
{
    Send(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\n\r\n").Concat(body).ToArray());
}

void Send(byte[] bytes)
{
    output.Write(bytes);
    output.Flush();
}

string ReadLine()
{
    var line = new StringBuilder();
    for (int b = Next(); b != '\n'; b = Next())
    {
        if (b != '\r')
            line.Append((char)b);
    }
    return line.ToString();
}
