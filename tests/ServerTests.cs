/*
 * The tests run the built server as a separate dotnet process in a fresh temporary folder, wait
 * until port 1500 accepts connections, then send HTTP requests and check the files it writes.
 * Through xUnit's class fixture, all tests in ServerTests share one server and one folder, so file
 * searches recurse through every subfolder. Dispose kills the process tree before deleting the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Logs.Tests {
  /// <summary>Starts the built Logs.dll in a new temporary working folder and stops it at the end.</summary>
  public class ServerFixture : IDisposable {
    public readonly string Work = Directory.CreateTempSubdirectory("logs").FullName;
    public readonly Process Server;

    public ServerFixture () {
      Server = Start();
      // Up to 101 attempts run 200 ms apart, about 20 seconds. At i = 100 the filter turns false,
      // so the SocketException escapes and the fixture fails.
      for (var i = 0; ; i++) {
        try {
          using (new TcpClient("127.0.0.1", 1500)) {
            return;
          }
        } catch (SocketException) when (i < 100) {
          Thread.Sleep(200);
        }
      }
    }

    /// <summary>
    /// Public so a test can launch a second copy in the same folder. UTF-8 standard output lets the
    /// Chinese startup message be matched.
    /// </summary>
    public Process Start () {
      var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Logs.dll")) {
        WorkingDirectory = Work,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8
      };
      return Process.Start(info);
    }

    public void Dispose () {
      Server.Kill(true);
      Directory.Delete(Work, true);
    }
  }

  public class ServerTests : IClassFixture<ServerFixture> {
    private static readonly HttpClient client = new HttpClient();
    private readonly ServerFixture fixture;

    public ServerTests (ServerFixture fixture) {
      this.fixture = fixture;
    }

    private static void Get (string query, HttpStatusCode status = HttpStatusCode.OK) {
      using (var reply = client.GetAsync("http://127.0.0.1:1500/" + query).Result) {
        Assert.Equal(status, reply.StatusCode);
        // Every reply, including the 500 case, must carry this body. A leading byte-order mark is
        // stripped before comparing.
        Assert.Equal("处理结果,Hello world<br/>", reply.Content.ReadAsStringAsync().Result.TrimStart('\uFEFF'));
      }
    }

    private string[] Find (string name) {
      return Directory.GetFiles(fixture.Work, name, SearchOption.AllDirectories);
    }

    [Fact]
    public void LogJobAppendsEachContentAsALine () {
      Get("?workId=no/such&content=x", HttpStatusCode.InternalServerError);
      Get("?workId=job1&content=first");
      Get("?workId=job1&content=%E4%BD%A0%E5%A5%BD");
      Assert.Equal(new[] { "first", "你好" }, File.ReadAllLines(Assert.Single(Find("job1.txt"))));
    }

    [Fact]
    public void ReportJobWritesContentOverTheReport () {
      Get("?workId=w&reportName=r&id=7&content=A");
      Get("?workId=w&reportName=r&id=7&content=B");
      // The expected name joins workId, reportName and id with underscores, plus a trailing one.
      // The second request replaces the first request's content.
      Assert.Equal("B", File.ReadAllText(Assert.Single(Find("w_r_7_.txt"))));
    }

    [Fact]
    public void NameOutsideTheDayFolderWritesNothing () {
      Get("?workId=../escape&content=x");
      Assert.Empty(Find("escape.txt"));
    }

    [Fact]
    public async Task SecondServerFailsToStartWhilePortIsHeld () {
      using (var second = fixture.Start()) {
        // ReadToEnd finishes only when the second process exits. The wait is capped at 30 seconds.
        var output = await second.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("服务启动失败...", output);
      }
    }
  }
}
