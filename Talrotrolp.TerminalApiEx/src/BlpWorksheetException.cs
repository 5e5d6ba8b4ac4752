using System;
using System.Collections.Generic;

namespace Talrotrolp.TerminalApiEx
{
  /// <summary>
  /// Exception thrown by Talrotro API
  /// </summary>
  public class BlpWorksheetException : Exception
  {
      /// <summary>
      /// The constructor is internal, so only this library creates the exception.
      /// </summary>
      internal BlpWorksheetException(String message) :
      base(message)
      {
      }

    /// <summary>
    /// Gets bad Securities list
    /// </summary>
    public IList<string> BadSecurities { get; internal set; }
  }
}
