namespace PowerHttpServer
{
    /// <summary>
    ///     Профили LoraWAN устройств (числовые значения сохраняются в настройках и конфигурации)
    /// </summary>
    public enum LoraProfiles
    {
        nothing = 0,
        bs = 1,
        ixlavia_cml = 2,
        ixlavia_nema = 3,
        ixlavia_nema_v2 = 4,
        lartech_counter = 5,
        mfca = 6,
        modbus_lora = 7,
        pulse_counter = 8,
        pulse_lr_as = 9,
        pulse_stk = 10,
        pulse_tub4 = 11,
        smart_socket = 12,
        uart_comm_ee1 = 13,
        uart_comm_elf = 14,
        uart_comm_neva = 15,
        uart_comm_ttr = 16,
        uart_comm_vte = 17,
        wristband = 18
    }

    /// <summary>
    ///     Протокол подключения к Lora-серверу
    /// </summary>
    public enum LoraWanProtokol : byte
    {
        None = 0,
        DravonexLoraWAN = 1,
        ERTelecom = 2,
        DravonexApi = 3
    }
}
