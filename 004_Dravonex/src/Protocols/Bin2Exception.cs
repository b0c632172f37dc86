/*
 * Exception types for failed Bin2 commands: a base type carrying a message and two subtypes with
 * fixed messages, which Bin2ExceptionFactory.throwByResult throws for the InvalidCommand and
 * InvalidData result codes.
 */
using System;

namespace Dravonex.Protocols
{
  public class Bin2Exception : Exception
  {
    protected Bin2Exception() { }
    ///<summary>
    /// Создает объект для генерации исключения
    ///</summary>
    ///<param name="exception">Сообщение</param>
    public Bin2Exception(string exception) : base(exception) { }
  }

  public class Bin2InvalidCommandException : Bin2Exception
  {
    public Bin2InvalidCommandException() : base ("Неизвестная команда") { }
  }
  public class Bin2InvalidDataException : Bin2Exception
  {
    public Bin2InvalidDataException() : base("Некорректные данные") { }
  }
}
