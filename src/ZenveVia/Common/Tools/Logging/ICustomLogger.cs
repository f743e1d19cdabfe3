/*
 * Logging contract with an informational level and two error forms, one of them carrying an
 * exception.
 */
using System;

namespace ZenveVia.Common.Tools.Logging;

public interface ICustomLogger
{
  void Information(string message);

  void Error(string message);

  void Error(Exception exception, string message);
}
