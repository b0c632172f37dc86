using System;


namespace Dravonex.Protocols
{
  public static class Bin2ExceptionFactory
  {
      /// <summary>
      /// Бросает исключение в соответствии с полученным кодом ошибки
      /// </summary>
      /// <param name="resultCode">Код результата выполнения команды</param>
      public static void throwByResult( Int32 resultCode )
    {
        // Success returns without throwing. InvalidCommand and InvalidData get their own types;
        // any other code throws the base type with the number in the message.
        Result result = (Result)resultCode;
        switch (result)
        {
            case Result.InvalidCommand: throw new Bin2InvalidCommandException();
            case Result.InvalidData: throw new Bin2InvalidDataException();
            case Result.Success: break;
            default: throw new Bin2Exception("Ошибка выполнения команды, код " + resultCode);
        }
    }
  }
}
