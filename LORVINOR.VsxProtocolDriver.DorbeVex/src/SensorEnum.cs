namespace LORVINOR.VsxProtocolDriver.DorbeVex
{
    /// <summary>
    /// Sensor kinds. The order matters: PCV25ROW19SP_C5001 to PGV80ROW19SD_C5001 is tested as a
    /// range. The second names at the end are the spellings the host adapter uses; they carry the
    /// same values.
    /// </summary>
    public enum SensorEnum
    {
        PXV,
        PCV,
        PGV,
        PCV_LS_221,
        PCV_SIL,
        PCV_SIL_READY,
        PCV_VEKOMA,
        PCV_VELNEVIA,
        PGV_DALREREN,
        PGV_SIL,
        SMARTRUNNER,
        SMARTRUNNER_DETECTOR,
        SMARTRUNNER_MATCHER,
        SMARTRUNNER_MATCHER_PLUS,
        SMARTRUNNER_MATCHER_MULTI,
        PCV25ROW19SP_C5001,
        PGV80ROW19SD_C5001,

        PCV_LS221 = PCV_LS_221,
        PCV_SIL_SilReady = PCV_SIL_READY,
        PGVSnox = PGV_DALREREN,
        SmartRunner = SMARTRUNNER,
        SmartRunnerDetector = SMARTRUNNER_DETECTOR,
        SmartRunnerMatcher = SMARTRUNNER_MATCHER,
        SmartRunnerMatcherPlus = SMARTRUNNER_MATCHER_PLUS,
        SmartRunnerMatcherMulti = SMARTRUNNER_MATCHER_MULTI
    }

    /// <summary>
    /// Connection interface of the sensor; it picks the description files.
    /// </summary>
    public enum InterfaceEnum
    {
        ANALOG,
        PNP,
        NPN,
        RS422,
        RS232,
        RS485,
        FIELDBUS,
        PROFINET,
        ETHERNETIPIO,
        ECATCOE,
        MODBUSTCP,
        PROFIBUS,
        DEVICENET,
        INTERBUS,
        CANOPEN,
        USB,
        ETHERNET_IP,
        TCP_IP,
        RS485SSI,
        COM,
        RS485RTU,
        ModbusTCP,
        ModbusRTU,
        USBMULTI
    }

    /// <summary>
    /// Head address; the value is the byte added to the request codes.
    /// </summary>
    public enum HeadAddressEnum
    {
        Default = 0,
        AddressOne = 1,
        AddressTwo = 2,
        AddressThree = 3
    }

    /// <summary>
    /// Language of the parser; only stored.
    /// </summary>
    public enum LangEnum
    {
    }
}
