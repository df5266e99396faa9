using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Logs {
  internal class Program {
    private static readonly object writeLock = new object();

    private static void Main (string[] args) {
      var http = new HttpListener();
      while (true) {
        try {
          http.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
          http.Prefixes.Add("http://127.0.0.1:1500/");
          http.Start();
        } catch (Exception) {
          Console.WriteLine("服务启动失败...");
          break;
        }
        int minWorkerThreads, completionPortThreads, maxWorkerThreads;
        Console.WriteLine("服务器启动成功.......");
        ThreadPool.GetMaxThreads(out maxWorkerThreads, out completionPortThreads);
        ThreadPool.GetMinThreads(out minWorkerThreads, out completionPortThreads);
        Console.WriteLine("最大线程数：{0}", maxWorkerThreads);
        Console.WriteLine("最小空闲线程数：{0}", minWorkerThreads);
        Console.WriteLine("\n\n等待客户连接中。。。。");
        while (true) {
          // GetContext blocks until a request arrives, and queuing it lets the loop go straight
          // back to accepting.
          var context = http.GetContext();
          ThreadPool.QueueUserWorkItem(TaskProc, context);
        }
      }
      Console.ReadKey();
    }







    /// <summary>用于输出日志记录</summary>
    private static void TaskProc (object o) {
      var context = (HttpListenerContext)o;
      context.Response.StatusCode = 200;
      var workId = context.Request.QueryString["workId"];
      var reportName = context.Request.QueryString["reportName"];
      var id = context.Request.QueryString["id"] ?? string.Empty;
      var coll = HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding.GetEncoding("utf-8"));
      var content = coll.Get("content");
      // This is a relative name, so the folder is created under the process's current directory.
      var today = DateTime.Now.ToString("yyyyMMdd");
      try
      {
        if (!Directory.Exists(today)) {
          Directory.CreateDirectory(today);
        }
        // The lock keeps concurrent requests for the same workId from interleaving their appended
        // lines.
        lock (writeLock)
        {
          if (string.IsNullOrEmpty(reportName))
          {
            var path = ResolveInside(today, workId + ".txt");
            if (path != null)
            {
              File.AppendAllLines(path, new[] { content });
            }
          }
          else
          {
            // For example, workId 7, reportName r and no id give 7_r__.txt.
            var path = ResolveInside(today,
            workId + "_" + reportName + "_" + id + "_.txt");
            if (path != null)
            {
              File.WriteAllText(path, content);
            }
          }
        }
      }
      catch (Exception)
      {
        // A name the disk can't take, or a disk error, fails this request alone.
        context.Response.StatusCode = 500;
      }
      finally{
        using (var sw = new StreamWriter(context.Response.OutputStream, Encoding.UTF8)) {
          sw.Write("处理结果,Hello world<br/>");
          sw.Close();
          context.Response.Close();
        }
      }
    }

    private static string ResolveInside (string baseDir, string fileName) {
      // The root ends in exactly one separator, so a sibling folder whose name only starts with
      // the date fails the prefix test.
      var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      var full = Path.GetFullPath(Path.Combine(root, fileName));
      // Null means the name escaped the folder, for example through "..". The caller then writes
      // nothing and still answers 200.
      return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }
  }
}
