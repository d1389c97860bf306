/*
 * Handles a firmware payload. Parse picks an action from the first byte, reads the device name and
 * version from the shared VSX document and reports progress to the layer as status messages. A
 * non-empty payload whose first byte is 0x00 only reports the current name and version; any other
 * payload, including an empty one, is treated as a DSP image. For a DSP image the sensor is
 * switched into update mode and the image is sent in chunks of one hundredth of its length. The
 * sensor is then asked for an acknowledge, told to write to flash and to finish the update, and
 * the first step that fails ends Parse with an error status.
 */
using System;

using LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class FirmwareProcessor : XmlProcessor
    {
        #region Singleton
        /// <summary>
        /// Shared instance, created once when the class is initialised.
        /// </summary>
        internal static FirmwareProcessor Instance = new FirmwareProcessor();
        #endregion

        #region internal types
        public enum FirmwareTypeEnum
        {
            SensorVersion,
            DSP,
            AtmelFlash,
        }
        #endregion

        #region Interface implementations
        public override void Parse(byte[] data)
        {

            // DSP is the default, kept for an empty payload and for any payload whose first byte
            // is not 0x00.
            FirmwareTypeEnum firmwareType = FirmwareTypeEnum.DSP;

            if (data.Length != 0)
            {
                if (data[0] == 0x00)
                {
                    firmwareType = FirmwareTypeEnum.SensorVersion;
                }
            }

            // Starts true and is combined with &= below, so once a step fails it stays false.
            bool parseSuccessful = true;
            // Name and version come from the document as last filled, not from the payload; they
            // label the detailed status messages.
            string name = mVsxDoc.GetParameterAttributeValue("General", "0x030001", "Value");
            string version = mVsxDoc.GetParameterAttributeValue("General", "0x070001", "Value");

            switch (firmwareType)
            {
                case FirmwareTypeEnum.AtmelFlash:
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.BUSY, "Updating... Please do not switch off or disconnect device."));
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", "Atmel", "1.0", "Check Update", VSXStateEnum.BUSY, "Update ready."));

                    try
                    {
                        // Any exception from the flash update is caught without its details and
                        // reported as an ERROR status; break then leads to the summary after the
                        // switch.
                        mSensor.UpdateFlashModule(data);
                    }
                    catch
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", name, "", "Run Update", VSXStateEnum.ERROR, "Update failed."));
                        break;
                    }


                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "FLASH", name, "", "Run Update", VSXStateEnum.OK, "Update finished."));
                    break;

                case FirmwareTypeEnum.DSP:
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.BUSY, "Updating... Please do not switch off or disconnect device."));

                    /* Change Sensor into Update Mode */
                    try
                    {
                        // A false return and an exception both end Parse with the same error
                        // status, before any image data is sent.
                        if (!mSensor.GetIntoDSPUpdateMode())
                        {
                            this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error changing into DSP mode. Update failed."));
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error changing into DSP mode. Update failed."));
                        return;
                    }

                    /* Sent data to sensor */
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", name, version, "Run Update", VSXStateEnum.BUSY, "Update running."));

                    // The chunk size is one hundredth of the length by integer division, and at
                    // least 1: a 250-byte image gives 2-byte chunks, a 50-byte image gives 1-byte
                    // chunks.
                    int packageSize = Math.Max(1, data.Length / 100);
                    int currentByte = 0;
                    int updateSize = 0;
                    do
                    {
                        // currentByte advances by the size of the previous chunk, starting at 0,
                        // and the last chunk is cut to the bytes left: for 250 bytes the final
                        // call sends bytes 248 to 249.
                        currentByte += updateSize;
                        // With an empty image, updateSize is 0, UpdateDSP is called once with zero
                        // bytes and the loop ends.
                        updateSize = Math.Min(data.Length - currentByte, packageSize);
                        // A false result for any chunk ends Parse with an error status, and no
                        // later chunk is sent.
                        parseSuccessful &= mSensor.UpdateDSP(data, currentByte, updateSize);
                        if (parseSuccessful)
                        {
                            // Progress is the start offset of the chunk just sent: 0% for the
                            // first chunk and 99% for the last of 250 bytes, so the loop never
                            // reports 100%.
                            this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", name, version, "Run Update", VSXStateEnum.BUSY, ((currentByte * 100) / Math.Max(1, data.Length)).ToString() + "%"));
                        }
                        else
                        {
                            this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Update failed."));
                            return;
                        }
                    } while ((currentByte + updateSize) < data.Length);

                    if (parseSuccessful)
                    {
                        // The acknowledge is read once, after all chunks have been sent; a false
                        // result skips the flash write.
                        parseSuccessful &= mSensor.ReadAck();
                    }

                    if (parseSuccessful)
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", name, version, "Run Update", VSXStateEnum.BUSY, "Write data to flash."));
                        // Flash is written only after the acknowledge, and FinishUpdateDSP follows
                        // only if the write succeeds.
                        parseSuccessful &= mSensor.WriteToFlash();
                    }
                    else
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "No acknowledge for update received. Update failed."));
                        return;
                    }

                    if (parseSuccessful)
                    {
                        mSensor.FinishUpdateDSP();
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", name, version, "Run Update", VSXStateEnum.OK, "Update finished."));
                    }
                    else
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Error writing new file to flash. Update failed."));
                        return;
                    }

                    break;

                case FirmwareTypeEnum.SensorVersion:
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.OK, "Show current version."));
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "Sensor", name, version, "Version", VSXStateEnum.OK, "Show version."));
                    // Returns rather than breaks, so the 'Update complete' summary below is not
                    // sent for a version query.
                    return;

                default:
                    this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg("UPDATE", "DSP", name, version, "Check Update", VSXStateEnum.ERROR, "Error, could not identify the firmware."));
                    return;
            }

            // Reached only by break from the flash and DSP branches; every DSP failure has already
            // returned, so the DSP branch ends here with 'Update complete.'
            if (parseSuccessful)
            {
                this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.OK, "Update complete."));
            }
            else
            {
                this.SendMessageToLayer(XmlMessageFactory.GetStatusDataMsg(VSXStateEnum.ERROR, "Update failed."));
            }
        }

        /// <summary>
        /// Empty, since nothing held by this class needs releasing.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
        #endregion
    }
}
