using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalnoBex.Server.Config;
using JalnoBex.Server.Tools;

namespace JalnoBex.Tests.Server;

/// <summary>--init-data and --check-data (the Linux forms), and the server started as a process on what they made.</summary>
public sealed class StartProcessTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("jalnobex-init-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Secret(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return path;
    }

    /// <summary>A self-made certificate for 127.0.0.1: as cert and key PEM files, or as a .pfx with its password file.</summary>
    private string[] Certificate(bool pfx)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Validity starts a day back so the certificate is already valid when the server loads it.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        if (!pfx)
            return ["--cert-file", Secret("cert.pem", cert.ExportCertificatePem()), "--key-file", Secret("key.pem", rsa.ExportPkcs8PrivateKeyPem())];
        // The password file below ends in a newline, and init and start must still succeed with
        // it.
        File.WriteAllBytes(Path.Combine(dir, "cert.pfx"), cert.Export(X509ContentType.Pfx, "pfx-secret"));
        File.SetUnixFileMode(Path.Combine(dir, "cert.pfx"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return ["--pfx-file", Path.Combine(dir, "cert.pfx"), "--pfx-password-file", Secret("pfx.pass", "pfx-secret\n")];
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Init_data_makes_a_folder_the_started_server_answers_https_from(bool pfx)
    {
        var data = Path.Combine(dir, "data");
        var port = FreePort();
        // Certificate flags are spread into the argument list. "Office=Office" defines one
        // printer.
        string[] init = ["--init-data", "--path", data, "--port", port.ToString(), "--printers", "Office=Office", .. Certificate(pfx)];
        Assert.Equal(0, await CliCommands.RunAsync(init, new LocalPrintOptions()));
        // Init must create the Spool, logs and Output folders and write the printer into
        // appsettings.json.
        Assert.All(new[] { "Spool", "logs", "Output" }, f => Assert.True(Directory.Exists(Path.Combine(data, f))));
        Assert.Contains("\"Office\"", File.ReadAllText(Path.Combine(data, "appsettings.json")));
        Assert.Equal(0, await CliCommands.RunAsync(["--check-data", "--path", data], new LocalPrintOptions()));

        var start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.Environment["JALNOBEX_SERVER_DATA"] = data;
        // Removing ASPNETCORE_ENVIRONMENT keeps the child from inheriting the test runner's
        // environment name.
        start.Environment.Remove("ASPNETCORE_ENVIRONMENT");
        using var server = Process.Start(start)!;
        try
        {
            // The certificate is self-signed, so only one with the test's subject is accepted.
            using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Subject == "CN=127.0.0.1" });
            Assert.Equal("ok", await Poll(() => client.GetStringAsync($"https://127.0.0.1:{port}/health"), server));
        }
        finally
        {
            // Runs in finally so a failed assertion does not leave the server process running.
            server.Kill();
            await server.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task Data_commands_refuse_bad_calls_and_report_a_missing_folder()
    {
        // A missing --path and a --path without a value are both usage errors, with exit code 2.
        Assert.Equal(2, await CliCommands.RunAsync(["--init-data", "--port", "8443"], new LocalPrintOptions()));
        Assert.Equal(2, await CliCommands.RunAsync(["--init-data", "--path"], new LocalPrintOptions()));
        // --grant-cert-access is the Windows form: on Linux it is a bad call, not the server starting.
        Assert.True(CliCommands.IsCommand(["--grant-cert-access"]));
        Assert.Equal(OperatingSystem.IsWindows() ? 1 : 2, await CliCommands.RunAsync(["--grant-cert-access"], new LocalPrintOptions()));
        // A data folder that does not exist is reported with exit code 1.
        Assert.Equal(1, await CliCommands.RunAsync(["--check-data", "--path", Path.Combine(dir, "missing")], new LocalPrintOptions()));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is released when it is disposed,
        // before the server binds the port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static async Task<string> Poll(Func<Task<string>> get, Process server)
    {
        // Retries every 250 ms. The filter swallows HttpRequestException only before the 60-second
        // deadline and while the process is alive, so a server that exits fails the test at once.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
        {
            try { return await get(); }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !server.HasExited) { }
        }
    }
}
