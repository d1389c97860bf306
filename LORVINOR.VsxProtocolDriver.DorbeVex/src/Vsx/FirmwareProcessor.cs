/*
 * Runs a firmware update or a version query, chosen by the first byte of the received data, and
 * reports each step to the layer as status messages. Product name and firmware version come from
 * the current document and only label those messages. The DSP path drives the sensor in a fixed
 * order: enter update mode, send the data in chunks of about one percent, wait for the last
 * acknowledge, write to flash, then finish. Any step that reports failure sends an error status
 * and returns at once.
 */
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    sealed internal class FirmwareProcessor : XmlProcessor
    {
        /// <summary>
        /// Single shared instance, created when the type is initialized.
        /// </summary>
        internal static FirmwareProcessor Instance = new FirmwareProcessor();

        /// <summary>
        /// Enumeration used to distinguish between processing a hex file intended for DSP or Atmel update.
        /// </summary>
        public enum FirmwareTypeEnum
        {
            /// <summary>
            /// The value is used if the type of the update could not be identified.
            /// </summary>
            SensorVersion,

            /// <summary>
            /// The hex file was recognized as an update file for the digital signal processor.
            /// </summary>
            DSP,

            /// <summary>
            /// The hex file was recognized as an update file for the flash controller.
            /// </summary>
            AtmelFlash
        }

        public override void Parse(byte[] data)
        {
            //first byte in header indicates what kind of update recevied
            FirmwareTypeEnum fwType = FirmwareTypeEnum.DSP;
            // SensorVersion is the enum's first member, so its value is 0. A first byte of 0
            // selects the version query, and any other first byte, or an empty buffer, selects the
            // DSP update.
            if (data.Length > 0 && data[0] == (byte)FirmwareTypeEnum.SensorVersion)
            {
                fwType = FirmwareTypeEnum.SensorVersion;
            }

            bool resOk = true;
            // Both values are read from the document, not from the device, and serve only as
            // labels in the status messages below.
            string productName = mVsxDoc.GetParameterAttributeValue("General", "0x030001", "Value");
            string firmwareVersion = mVsxDoc.GetParameterAttributeValue("General", "0x070001", "Value");
            switch (fwType)
            {
                case FirmwareTypeEnum.AtmelFlash:
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.BUSY, "Updating... Please do not switch off or disconnect device."));
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", "Atmel", "1.0", "Check Update", VSXStateEnum.BUSY, "Update ready."));

                    try
                    {
                        // Any exception from the flash module update becomes an error status
                        // instead of propagating.
                        mSensor.UpdateFlashModule(data);
                    }
                    catch
                    {
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", productName, "", "Run Update", VSXStateEnum.ERROR, "Update failed."));
                        break;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", productName, "", "Run Update", VSXStateEnum.OK, "Update finished."));
                    break;

                case FirmwareTypeEnum.DSP:
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.BUSY, "Updating... Please do not switch off or disconnect device."));

                    try
                    {
                        // Whether the switch into update mode returns false or throws, the update
                        // is abandoned with the same error and no data is sent.
                        if (!mSensor.GetIntoDSPUpdateMode())
                        {
                            SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error changing into DSP mode. Update failed."));
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error changing into DSP mode. Update failed."));
                        return;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", productName, firmwareVersion, "Run Update", VSXStateEnum.BUSY, "Update running."));

                    // The chunk size is one hundredth of the data length, at least one byte. 1050
                    // bytes give 105 chunks of 10, and 99 bytes give 99 chunks of 1. Integer
                    // division can leave a shorter last chunk: 1099 bytes give 109 chunks of 10
                    // and a final one of 9.
                    int fractions = Math.Max(1, data.Length / 100);
                    int iStart = 0;
                    int iCnt = 0;

                    // Write the update data
                    do
                    {
                        // iStart advances by the previous count before the next count is taken, so
                        // the first pass starts at 0 while iCnt is still 0.
                        iStart += iCnt;
                        iCnt = Math.Min(data.Length - iStart, fractions);

                        resOk &= mSensor.UpdateDSP(data, iStart, iCnt);

                        if (resOk)
                        {
                            // Progress uses the chunk's start offset, so it begins at 0% and, for
                            // 1050 bytes, last shows 99% (1040*100/1050); Math.Max keeps an empty
                            // buffer from dividing by zero.
                            SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", productName, firmwareVersion, "Run Update", VSXStateEnum.BUSY, (iStart * 100 / Math.Max(1, data.Length)).ToString() + "%"));
                        }
                        else
                        {
                            SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Update failed."));
                            return;
                        }
                    } while ((iStart + iCnt) < data.Length);

                    // The acknowledge for the last packet may arrive delayed, so wait for it explicitly.
                    if (resOk)
                    {
                        resOk &= mSensor.ReadAck();
                    }

                    if (resOk)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", productName, firmwareVersion, "Run Update", VSXStateEnum.BUSY, "Write data to flash."));
                        // Flash writing is attempted only after every chunk and the final
                        // acknowledge have succeeded.
                        resOk &= mSensor.WriteToFlash();
                    }
                    else
                    {
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "No acknowledge for update received. Update failed."));
                        return;
                    }

                    if (resOk)
                    {
                        // FinishUpdateDSP runs only after a successful flash write; every failure
                        // path above returns without calling it.
                        mSensor.FinishUpdateDSP();
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", productName, firmwareVersion, "Run Update", VSXStateEnum.OK, "Update finished."));
                    }
                    else
                    {
                        SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error writing new file to flash. Update failed."));
                        return;
                    }
                    break;
                // No Sensor Update (show current version)
                case FirmwareTypeEnum.SensorVersion:
                    // The version query changes nothing on the device and returns before the final
                    // status, so only these two messages are sent.
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.OK, "Show current version."));
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "Sensor", productName, firmwareVersion, "Version", VSXStateEnum.OK, "Show version."));
                    return;
                default:
                    SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", productName, firmwareVersion, "Check Update", VSXStateEnum.ERROR, "Error, could not identify the firmware."));
                    return;
            }

            // Finishing
            if (resOk)
            {
                // This point is reached only through a break from the update branches; every
                // return above skips this final status.
                SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.OK, "Update complete."));
            }
            else
            {
                SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Update failed."));
            }
        }

        /// <summary>
        /// Empty: the class holds nothing of its own to release.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
    }
}
