using System;
using System.IO;

namespace ZenveVia.Common.Tools.Logging;

/// <summary>
/// Appends one line a call to a file: local time, level and message.
/// </summary>
public class SimpleCustomLogger : ICustomLogger
{
  private readonly string filePath;

  public SimpleCustomLogger(string filePath)
  {
    this.filePath = filePath;
  }

  public void Information(string message) => Write("Information", message);

  public void Error(string message) => Write("Error", message);

  public void Error(Exception exception, string message) => Write("Error", $"{message}{Environment.NewLine}{exception}");

  private void Write(string level, string message)
  {
    File.AppendAllText(filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
  }
}
