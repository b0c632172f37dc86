namespace Dravonex.Devices.SmartOn
{
  /// <summary>
  /// Settings for one frame of a polling session. B_1 and B_Last mark where the session starts and
  /// ends, and B_On decides whether the frame takes part.
  /// </summary>
  public struct Frame
  {
    public ushort PowerKey1;        // Начало сеанса Сокращение 1
    public ushort PowerKey2;        // Начало сеанса Сокращение 2
    public ushort FAddr;            // Забой фрейма в квитируемом сеансе
    public ushort TimeOut;          // Таймер ожидания (TimeOut)
    public ushort Pause;            // Пауза от конца сеанса до квитанции
    public byte TryCount;      // Количество попыток передачи
    public byte EndLimit;      // Граничный символ конца сеанса
    public byte NFrame;        // Номер фрейма
    public byte LenTX;         // Длина передаваемого фрейма (после граничного символа)
    public byte LenRX;         // Длина принимаемого фрейма (после граничного символа)
    public string TX;
    public string RX;
    public bool B_On;          // Поле включения фрейма в сеанс
    public bool B_1;           // Начальный фрейм сеанса
    public bool B_Last;        // Последний фрейм сеанса

    /// <summary>
    /// The constructor takes FAddr before PowerKey1 and PowerKey2, unlike the field order, so check
    /// argument positions when calling it.
    /// </summary>
    public Frame(ushort _FAddr, ushort _PowerKey1, ushort _PowerKey2, ushort _TimeOut,
      ushort _Pause, byte _TryCount, byte _EndLimit, byte _NFrame, byte _LenTX, byte _LenRX,
      string _TX, string _RX, bool _B_On, bool _B_1, bool _B_Last)
    {
      FAddr = _FAddr;
      PowerKey1 = _PowerKey1;
      PowerKey2 = _PowerKey2;
      TimeOut = _TimeOut;
      Pause = _Pause;
      TryCount = _TryCount;
      EndLimit = _EndLimit;
      NFrame = _NFrame;
      LenTX = _LenTX;
      LenRX = _LenRX;

      TX = _TX;
      RX = _RX;
      
      B_On = _B_On;
      B_1 = _B_1;
      B_Last = _B_Last;
    }
  }
}
