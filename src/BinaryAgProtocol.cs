/*
 * Drives a device over a serial port with a framed binary command protocol, and hands the same
 * port to an HTTP client for file transfers. A public method builds a payload of a command byte
 * plus parameters, and SendAndReceiveCommand frames it with PackageMessage and writes it.
 * DataReceivedHandler runs on the serial event thread and collects incoming bytes. Once
 * IsValidBAgMessage sees a complete frame, UnpackageMessage checks it and stores a count-prefixed
 * copy in m_DataReceived, then raises m_HaveReceivedData, which the sending thread spins on before
 * ProcessOutput decodes the reply. Connect must succeed first, because it opens the port and
 * attaches the receive handler through FlushSerialInput; GetFile and PostFile detach that handler
 * for the transfer. A static flag lets only one instance in the process hold an open port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.IO;
using System.IO.Ports;

namespace HRUpdater
{
    /// <summary>
    /// An instance can be reconnected, since Connect first closes any port it already holds;
    /// Dispose releases the port through Close.
    /// </summary>
    class BinaryAgProtocol : IDisposable
    {
        /// <summary>
        /// Result codes: zero is success and failures are negative, so methods that return a device
        /// value instead (a reply byte 0..255 or a packed version) let callers separate data from
        /// failure by sign.
        /// </summary>
        public const short DEVICE_SUCCESS = 0;
        public const short DEVICE_ERR_PORT_CANNOT_OPEN = -1;
        public const short DEVICE_ERR_PORT_NOT_OPEN = -2;
        public const short DEVICE_ERR_INTERNAL = -3;
        public const short DEVICE_ERR_INVALID_COMMAND = -4;
        public const short DEVICE_ERR_INVALID_GET_COMMAND = -5;
        public const short DEVICE_ERR_INVALID_SET_COMMAND = -6;
        public const short DEVICE_ERR_TIME_OUT = -7;
        public const short DEVICE_ERR_INVALID_UNIT_TYPE = -8;
        public const short DEVICE_ERR_INVALID_MESSAGE_LENGTH = -9;
        public const short DEVICE_ERR_INVALID_MESSAGE = -10;
        /// <summary>
        /// Returned only by the PostFile and PostDatabaseFile overloads that take a local path,
        /// when that file does not exist.
        /// </summary>
        public const short UPDATER_ERR_FILE_NOT_FOUND = -99;
        public const short DEVICE_ERR_INVALID_CHECKSUM = -11;

        /// <summary>
        /// A frame is STX, the payload, one checksum byte, then ETX; any payload or checksum byte
        /// equal to STX, ETX or DLE is sent with a DLE in front of it.
        /// </summary>
        private const byte STX = 0x02;
        private const byte DLE = 0x10;
        private const byte ETX = 0x03;

        /// <summary>
        /// Sent as the first payload byte; the following parameter byte selects DFU mode or the
        /// file query.
        /// </summary>
        private const byte CMD_FACTORY_MODE = 0x82;
        private const byte SUB_CMD_DFU_MODE = 0x00;
        private const byte SUB_CMD_FILE_QUERY = 0x01;

        private const byte CMD_GET_APP_STATUS = 0x13;

        private const byte CMD_SET_DATA_TRANSFER_MODE = 0x14;

        private const byte CMD_LEAVE_CHARGING_SCREEN = 0x15;

        private const byte CMD_GET_FILE_SYSTEM_VERSION = 0x83;

        private const byte CMD_PARTITION_SPLIT_VERIFY = 0x84;

        private const byte CMD_RESTORE_COMPLETED = 0x85;

        // extra commands

        const byte CMD_VERSION_NUMBER           = 0x00;
        /// <summary>
        /// Sent as the single parameter after CMD_VERSION_NUMBER; GetDeviceVersion uses only the
        /// software and hardware values.
        /// </summary>
        const byte SUB_CMD_BUS_PROTOCOL         = 0x00;
        const byte SUB_CMD_VERSION_NUMBER_SOFTWARE            = 0x01;
        const byte SUB_CMD_VERSION_NUMBER_HARDWARE            = 0x02;

        const byte CMD_UNIT_TYPE        = 0x01;
        /// <summary>
        /// Replies to CMD_GET are decoded in ProcessOutput by the sub-command at m_DataReceived[2];
        /// the SUB_CMD values below are matched there and decide how many value bytes follow it.
        /// </summary>
        const byte CMD_GET              = 0x02;
        const byte CMD_SET              = 0x03;
        const byte SUB_CMD_READ_MODE    = 0x05;

        const byte SUB_CMD_ASCII_TAG_FORMATTED                  = 0x09;
        const byte SUB_CMD_ASCII_TAG_HEXADECIMAL                = 0x0A;

        const byte SUB_CMD_ASCII_TAG_INITIAL_CHARACTER          = 0x0B;
        const byte SUB_CMD_ASCII_TAG_TAG_TYPE                   = 0x0C;

        const byte SUB_CMD_ASCII_TAG_DATA_BLOCK_FLAG            = 0x0D;
        const byte SUB_CMD_ASCII_TAG_RESERVED                   = 0x0E;

        const byte SUB_CMD_ASCII_TAG_COUNTRY_CODE               = 0x10;
        const byte SUB_CMD_ASCII_TAG_DELIMITER                  = 0x11;

        const byte SUB_CMD_ASCII_TAG_LEADING_ZEROS              = 0x12;
        const byte SUB_CMD_ASCII_TAG_COMMAND_PROMPT             = 0x13;

        const byte SUB_CMD_SPEAKER_VOLUME                       = 0x16;
        const byte SUB_CMD_POWER_DOWN_DELAY                     = 0x1B;
        const byte SUB_CMD_VIBRATE_TIME                         = 0x23;

        const byte SUB_CMD_LANGUAGE                             = 0x28;

        const byte SUB_CMD_ASCII_TAG_RETAGGING_COUNTER          = 0x29;

        const byte SUB_CMD_ASCII_TAG_USER_INFO                  = 0x2A;
        const byte SUB_CMD_ID_TAG_DISPLAY_DIGITS                = 0x33;
        const byte SUB_CMD_ASCII_TAG_COUNTRY_CODE_LEN           = 0x35;

        const byte SUB_CMD_READ_TIME_OUT_CONTINUOUS             = 0x39;
        const byte SUB_CMD_READ_TIME_OUT_NON_CONTINUOUS         = 0x3A;

        const byte SUB_CMD_DEVICE_TIME                          = 0x3D;

        const byte SUB_CMD_POWER_SAVING_TIMEOUTS                = 0x3E;

        const byte SUB_CMD_SORT_LIST_SETTINGS                   = 0x3F;

        /// <summary>
        /// Static, so it is shared by every instance: Connect sets it, and Close or Connect's catch
        /// clears it.
        /// </summary>
        private static volatile bool m_inUse;
        private SerialPort m_port = null;
        /// <summary>
        /// m_DataReceived holds the last reply, with the payload length in byte 0 followed by the
        /// payload, or raw bytes for text traffic; m_ReceivedBuffer collects raw bytes across
        /// DataReceived events until a whole frame is present.
        /// </summary>
        private byte[] m_DataReceived = new byte[0], m_ReceivedBuffer = new byte[0];
        private bool m_expecting_bin_ag = false; //Used to determine whether to print out the data to the screen as the BAG port also supports text.
        /// <summary>
        /// Compared in whole seconds by TimeOutElapsed; SetFactoryMode and AskForUpgradableFile
        /// swap in their own value for one command and restore it afterwards.
        /// </summary>
        private int m_TimeoutMSecs = 30000;    //transmit timeout 30 seconds
        /// <summary>
        /// Handshake flag: the serial event thread sets it when a decoded reply is ready, and the
        /// sending thread clears it before each write and spins on it.
        /// </summary>
        private bool m_HaveReceivedData = false;
        /// <summary>
        /// DateTime ticks (100 ns units) taken just before each send; TimeOutElapsed measures from
        /// this value.
        /// </summary>
        private long m_StartTimeTicks = 0;
        /// <summary>
        /// May be null; when set, Connect calls Rescan on it between failed attempts to open the
        /// port.
        /// </summary>
        private Devcon m_devcon = null;

        /// <summary>
        /// Values match the status byte returned by GetAppStatus; WaitForStatus treats UPDATING,
        /// RUNNING and RESTORING_BACKUP as ready.
        /// </summary>
        public enum ConfigAppStatus 
        {
            casSTARTING = 0,
            casUPDATING = 1,
            casRUNNING = 2,
            casSHUTTING_DOWN = 3,
            casRESTORING_BACKUP = 4,
            casCHARGING_SCREEN = 5,
            casMAX = 6,
        };

        /// <summary>
        /// Stores devcon, which may be null; no port is opened until Connect.
        /// </summary>
        public BinaryAgProtocol(Devcon devcon)
        {
            m_devcon = devcon;
        }

        /// <summary>
        /// True while a SerialPort object is held, from Connect until Close; it does not check
        /// whether that port is actually open.
        /// </summary>
        public bool IsConnected()
        {
            return (m_port != null);
        }

        /// <summary>
        /// Polls GetAppStatus until the device reports a ready status. A charging-screen status
        /// sends LeaveChargingScreen and waits 500 ms before the next poll. A negative value is an
        /// error code from the send path: it ends the wait with false and is passed out through
        /// return_status. Any other status, such as STARTING or SHUTTING_DOWN, is polled again at
        /// once with no delay, for as long as the device keeps replying with it.
        /// </summary>
        private bool WaitForStatus( out ConfigAppStatus return_status )
        {
            ConfigAppStatus status;
            ConfigAppStatus[] ok_statuses = { ConfigAppStatus.casRUNNING,
                                              ConfigAppStatus.casUPDATING,
                                              ConfigAppStatus.casRESTORING_BACKUP };
            do
            {
                // GetAppStatus returns either a reply byte or a negative error code, and both are
                // cast unchanged, so the sign test below separates them.
                status = (ConfigAppStatus) GetAppStatus();
                if ( status == ConfigAppStatus.casCHARGING_SCREEN )
                {
                    this.LeaveChargingScreen();
                    Thread.Sleep( 500 );
                }
                else if ( status < 0 )
                {
                    return_status = status;
                    return false;
                }
            } while ( Array.Exists( ok_statuses, element => element == status ) == false );

            return_status = status;
            return true;
        }

        /// <summary>
        /// Opens and drains the port, waits for a ready application status, then checks that the
        /// unit type lies in 0..10. Every failure after the port object is created closes it again,
        /// and any exception becomes DEVICE_ERR_INTERNAL. backupRestoreRequired is true only when
        /// the ready status is RESTORING_BACKUP.
        /// </summary>
        public int Connect(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, out bool backupRestoreRequired)
        {
            Log.Print( "Connecting to device" );
            if (IsConnected())
            {
                this.Close();
            }
            backupRestoreRequired = false;
            // A port held by any instance blocks this call. The check comes after this instance's
            // own Close, which clears the flag, so reconnecting the same instance is allowed.
            if (m_inUse)
            {
                Log.Print("Cannot use serial port as it is already in use");
                return DEVICE_ERR_PORT_CANNOT_OPEN;
            }

            m_inUse = true;
            try
            {
                m_port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
                m_port.DtrEnable = true;
                m_port.RtsEnable = true;

                // Only IOException is retried; any other exception from Open goes straight to the
                // outer catch.
                IOException port_open_exception = null;
                int attempt_retries = 5; // retry only on IOExceptions, since they can also indicate a port is not found.
                do
                {
                    try
                    {
                        port_open_exception = null;
                        m_port.Open();
                    }
                    catch ( IOException ex )
                    {
                        Log.Print( "Exception " + attempt_retries.ToString() + ": " + ex.Message );
                        port_open_exception = ex;
                        // Post-decrement: the first five failures read 5, 4, 3, 2 and 1, and each
                        // is followed by a rescan and a 3 s wait. The sixth failure reads 0 and
                        // rethrows, so Open is tried six times over at least 15 s before the outer
                        // catch returns DEVICE_ERR_INTERNAL.
                        if ( attempt_retries-- <= 0 )
                        {
                            throw ex;
                        }

                        if ( m_devcon != null )
                        {
                            m_devcon.Rescan();
                        }

                        Thread.Sleep( 3000 );
                    }

                } while ( port_open_exception != null );

                // Must run before any command is sent. Besides discarding stale input,
                // FlushSerialInput is what attaches DataReceivedHandler; without it no reply would
                // raise m_HaveReceivedData, and every command would time out.
                FlushSerialInput();

                if (!m_port.IsOpen)
                {
                    this.Close();
                    return DEVICE_ERR_PORT_CANNOT_OPEN;
                }

                ConfigAppStatus appStatus;
                // On failure, appStatus carries the negative error code from GetAppStatus, and
                // that code becomes Connect's result.
                if ( !WaitForStatus( out appStatus ) )
                {
                    this.Close();
                    return (int)appStatus;
                }

                if ( appStatus == ConfigAppStatus.casRESTORING_BACKUP )
                {
                    backupRestoreRequired = true;
                }

                // Check Communications by getting the device type.
                int deviceType = -1;
                // The integer overload decodes the unit type from byte [2] of the stored reply.
                int ret = SendAndReceiveCommand( CMD_UNIT_TYPE, ref deviceType, null );
                if ( ret != DEVICE_SUCCESS )
                {
                    this.Close();
                    return ret;
                }
                else
                {
                    if ( ( deviceType < 0 ) || ( deviceType > 10 ) )
                    {
                        this.Close();
                        return DEVICE_ERR_INVALID_UNIT_TYPE;
                    }
                }
            }
            catch (Exception)
            {
                // Catches the IOException rethrown by the open loop as well as anything else.
                // m_inUse is cleared here explicitly because Close clears it only when a port
                // object exists, which is not the case if the SerialPort constructor threw.
                this.Close();
                m_inUse = false;
                return DEVICE_ERR_INTERNAL;
            }
            return DEVICE_SUCCESS;
        }

        /// <summary>
        /// Sends CMD_UNIT_TYPE. It returns the unit type when it lies in 0..10,
        /// DEVICE_ERR_INVALID_UNIT_TYPE for other values, or the negative send or decode error.
        /// </summary>
        public int GetDeviceType()
        {
            int outValue = -1;
            int ret = SendAndReceiveCommand(CMD_UNIT_TYPE, ref outValue, null);
            if (ret == DEVICE_SUCCESS)
            {
                if (outValue >= 0 && outValue <= 10)
                {
                    return outValue;
                }
                return DEVICE_ERR_INVALID_UNIT_TYPE;
            }
            return ret;
        }

        public enum DeviceVersionType
        {
            Hardware = 0,
            Software
        }

        /// <summary>
        /// Returns the packed version decoded by ProcessOutput, which is non-negative, or a
        /// negative error code; any versionType other than Software requests the hardware version.
        /// </summary>
        public int GetDeviceVersion( DeviceVersionType versionType )
        {
            int outValue = -1;
            byte commandType = ( versionType == DeviceVersionType.Software ) ? SUB_CMD_VERSION_NUMBER_SOFTWARE :
                                                                               SUB_CMD_VERSION_NUMBER_HARDWARE;

            int ret = SendAndReceiveCommand( CMD_VERSION_NUMBER, ref outValue, new byte[] { commandType } );
            if ( ret == DEVICE_SUCCESS )
            {
                return outValue;
            }
            return ret;
        }

        /// <summary>
        /// Does nothing when no port is held. Otherwise it releases the port and clears m_inUse, so
        /// this or another instance can connect again.
        /// </summary>
        public void Close()
        {
            if ( m_port != null )
            {
                Log.Print( "Closing connection" );
                if ( m_port.IsOpen )
                    GC.SuppressFinalize( m_port.BaseStream );
                // Delegates compare equal by target and method, so this newly built delegate
                // removes the one added earlier.
                m_port.DataReceived -= new SerialDataReceivedEventHandler( DataReceivedHandler );

                try
                {
                    // Exceptions from Dispose are logged and swallowed, so the fields below are
                    // still reset.
                    m_port.Dispose();
                }
                catch ( Exception ex )
                {
                    Log.Print( "Error while closing port: " + ex );
                }

                Log.Print( "Finished Closing connection" );
                m_port = null;
                m_inUse = false;
            }
        }

        /// <summary>
        /// Passes processBytes false, which leaves the raw reply in m_DataReceived for
        /// ProcessOutput(int) to decode. Only decode errors are logged here, with the reply bytes
        /// in decimal, comma-separated; send errors are returned without a log entry.
        /// </summary>
        int SendAndReceiveCommand( byte command, ref int outInteger, byte[] @params )
        {
            byte[] outputBytes = new byte[0];
            int ret = SendAndReceiveCommand( command, ref outputBytes, @params, false );

            if ( ret == DEVICE_SUCCESS )
            {
                ret = ProcessOutput( command, ref outInteger );

                if ( ret < DEVICE_SUCCESS )
                {
                    Log.Print( "Failed send and receive (" + ret.ToString() + "): " +
                               String.Join( ",", ( from x in m_DataReceived select x.ToString() ).ToArray() ) );
                }
            }

            return ret;
        }

        /// <summary>
        /// Frames the command and its parameters, writes them, then busy-waits for the serial event
        /// thread. The result is DEVICE_ERR_PORT_NOT_OPEN, a packaging error, DEVICE_ERR_TIME_OUT
        /// or DEVICE_ERR_INTERNAL for an IOException. When a reply arrives it is DEVICE_SUCCESS, or
        /// ProcessOutput(byte)'s result when processBytes is true. Only IOException is caught;
        /// other exceptions reach the caller.
        /// </summary>
        int SendAndReceiveCommand( byte command, ref byte[] outBytes, byte[] @params, bool processBytes )
        {
            int ret;
            if (m_port != null && m_port.IsOpen)
            {
                try
                {
                    byte[] inputBytes = new byte[1] { command };
                    byte[] packagedMessageOutput = new byte[0];
                    if (@params != null)
                    {
                        // The command stays at index 0 and the parameters follow it; for example,
                        // command 0x14 with {0, 1} becomes {0x14, 0, 1}.
                        Array.Resize(ref inputBytes, @params.Length + 1);
                        for (int i = 0; i <= @params.Length - 1; i++)
                        {
                            inputBytes[i + 1] = @params[i];
                        }
                    }

                    // The flag is cleared and the clock started before the write, so a fast reply
                    // is not lost and the timeout is not measured from an earlier command.
                    m_HaveReceivedData = false;
                    m_expecting_bin_ag = true;
                    m_StartTimeTicks = DateTime.Now.Ticks;
                    int result = PackageMessage(inputBytes, ref packagedMessageOutput);
                    // After the write, the loop spins without sleeping until the handler flags a
                    // frame with a valid checksum or TimeOutElapsed fires. A frame that fails
                    // UnpackageMessage never sets the flag, so it ends as DEVICE_ERR_TIME_OUT.
                    if (result == DEVICE_SUCCESS)
                    {
                        // send request
                        m_port.Write(packagedMessageOutput, 0, packagedMessageOutput.Length);

                        // wait for response
                        while (!m_HaveReceivedData & !TimeOutElapsed())
                        { }

                        if (m_HaveReceivedData)
                        {
                            if (processBytes)
                                ret = ProcessOutput(command, ref outBytes);
                            else
                                ret = DEVICE_SUCCESS;
                        }
                        else
                        {
                            ret = DEVICE_ERR_TIME_OUT;
                        }
                    }
                    else
                    {
                        ret = result;
                    }
                }
                catch (IOException e)
                {
                    //catch things like SerialPort.Write timeouts - and IO exceptions
                    Log.Print("Error while sending and receving bag command: " + e.Message);
                    ret = DEVICE_ERR_INTERNAL;
                }
            }
            else
            {
                ret = DEVICE_ERR_PORT_NOT_OPEN;
            }
            return ret;
        }

        /// <summary>
        /// Copies value bytes out of the count-prefixed reply in m_DataReceived: index 0 is the
        /// payload length and index 1 the first payload byte. The first check rejects text traffic
        /// and any buffer whose count byte disagrees with its size.
        /// </summary>
        private int ProcessOutput(byte command, ref byte[] outBytes)
        {
            if (m_DataReceived.Length < 1 || m_DataReceived.Length != m_DataReceived[0] + 1)
            {
                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
            }

            switch ( command )
            {
                // Returns the whole stored reply, count byte included; it is the same array object
                // as m_DataReceived, not a copy.
                case CMD_SET:
                {
                    outBytes = m_DataReceived;
                    break;
                }

                case CMD_GET:
                {
                    if (m_DataReceived.Length < 3)
                    {
                            return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }

                    // The sub-command at [2] sets how many value bytes are taken from index 3:
                    // one, two or three. A sub-command not listed leaves outBytes as passed in and
                    // still returns success.
                    switch (m_DataReceived[2])
                    {
                        case SUB_CMD_ASCII_TAG_INITIAL_CHARACTER:
                        case SUB_CMD_ASCII_TAG_DELIMITER:
                        {
                            if ( m_DataReceived.Length < 4 )
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outBytes = new byte[1];
                            outBytes[0] = m_DataReceived[3];
                            break;
                        }

                        case SUB_CMD_ASCII_TAG_TAG_TYPE:
                        case SUB_CMD_SPEAKER_VOLUME:
                        {
                            if (m_DataReceived.Length < 5)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outBytes = new byte[2];
                            outBytes[0] = m_DataReceived[3];
                            outBytes[1] = m_DataReceived[4];
                            break;
                        }

                        case SUB_CMD_POWER_SAVING_TIMEOUTS:
                        {
                            if (m_DataReceived.Length < 6)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outBytes = new byte[3];
                            outBytes[0] = m_DataReceived[3];
                            outBytes[1] = m_DataReceived[4];
                            outBytes[2] = m_DataReceived[5];
                            break;
                        }
                    }
                    break;
                }

                // Drops the count byte, the first three payload bytes and the final byte: a stored
                // reply of 10 bytes yields the 5 bytes at indices 4..8. AskForUpgradableFile reads
                // these as a file count followed by a UTF-8 name.
                case CMD_FACTORY_MODE:
                {
                    if (m_DataReceived.Length < 5)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    else
                    {
                        outBytes = new byte[(m_DataReceived.Length - 5)];
                        Array.Copy(m_DataReceived, 4, outBytes, 0, outBytes.Length);    // Get the file.
                    }
                    break;
                }

                // Requires exactly one payload byte: a length of 2 is the count byte plus that
                // value.
                case CMD_GET_FILE_SYSTEM_VERSION:
                {
                    if (m_DataReceived.Length != 2)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outBytes = new byte[1];
                    outBytes[0] = m_DataReceived[1];
                    break;
                }

                // Any command without a case here, including one that got a valid reply, returns
                // DEVICE_ERR_INVALID_COMMAND.
                default:
                {
                    return DEVICE_ERR_INVALID_COMMAND;
                }
            }
            return DEVICE_SUCCESS;
        }

        /// <summary>
        /// Decodes one integer from the stored reply for each command, after the same count-byte
        /// check as the byte overload. Commands that carry no value (leaving the charging screen,
        /// factory mode) succeed without touching outInteger.
        /// </summary>
        private int ProcessOutput(byte command,ref int outInteger)
        {
            if (m_DataReceived.Length < 1 || m_DataReceived.Length != m_DataReceived[0] + 1)
            {
                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
            }
            switch (command)
            {
                case CMD_UNIT_TYPE:
                    if (m_DataReceived.Length < 3)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outInteger = Convert.ToInt32(m_DataReceived[2]);
                    break;

                // Version replies. Example: bytes 1, 2, 3 give 1*100000 + 2*1000 + 3 = 102003.
                case CMD_VERSION_NUMBER:
                {
                    // The three version bytes sit at indices 3..5, so the stored reply needs at
                    // least 6 bytes, which means 5 payload bytes.
                    if (m_DataReceived.Length < 6)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outInteger = (Convert.ToInt32(m_DataReceived[3]) * 100000) +
                                 (Convert.ToInt32(m_DataReceived[4]) * 1000) + 
                                 (Convert.ToInt32(m_DataReceived[5]));
                    break;
                }

                case CMD_GET:
                {
                    if (m_DataReceived.Length < 3)
                    {
                            return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }

                    // Each listed sub-command returns the single byte at [3] as its value.
                    switch (m_DataReceived[2])
                    {
                        case SUB_CMD_READ_MODE:
                        case SUB_CMD_ASCII_TAG_FORMATTED:
                        case SUB_CMD_ASCII_TAG_HEXADECIMAL:
                        case SUB_CMD_ASCII_TAG_DATA_BLOCK_FLAG:
                        case SUB_CMD_ASCII_TAG_RESERVED:
                        case SUB_CMD_ASCII_TAG_COUNTRY_CODE:
                        case SUB_CMD_ASCII_TAG_LEADING_ZEROS:
                        case SUB_CMD_ASCII_TAG_COMMAND_PROMPT:
                        case SUB_CMD_LANGUAGE:
                        case SUB_CMD_ASCII_TAG_RETAGGING_COUNTER:
                        case SUB_CMD_ASCII_TAG_USER_INFO:
                        case SUB_CMD_ID_TAG_DISPLAY_DIGITS:
                        case SUB_CMD_ASCII_TAG_COUNTRY_CODE_LEN:
                        case SUB_CMD_READ_TIME_OUT_CONTINUOUS:
                        case SUB_CMD_READ_TIME_OUT_NON_CONTINUOUS:
                        {
                            if (m_DataReceived.Length < 4)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outInteger = Convert.ToInt32(m_DataReceived[3]);
                            break;
                        }

                        // A big-endian 16-bit value, with [3] as the high byte and [4] as the low
                        // byte: bytes 0x01, 0x2C give 1*256 + 44 = 300.
                        case SUB_CMD_VIBRATE_TIME:
                        {
                            if (m_DataReceived.Length < 5)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outInteger = Convert.ToInt32((Convert.ToInt16(m_DataReceived[3]) * 256) + m_DataReceived[4]);
                            break;
                        }

                        // Same two-byte big-endian layout as the vibrate time.
                        case SUB_CMD_POWER_DOWN_DELAY:
                        {
                            if (m_DataReceived.Length < 5)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outInteger = Convert.ToInt32((Convert.ToInt16(m_DataReceived[3]) * 256) + m_DataReceived[4]);
                            break;
                        }

                        // Byte [3] must be present but is not used; only [4] is returned.
                        case SUB_CMD_SORT_LIST_SETTINGS:
                        {
                            if (m_DataReceived.Length < 5)
                            {
                                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                            }
                            outInteger = Convert.ToInt32( m_DataReceived[4] );
                            break;
                        }

                        // An unknown GET sub-command fails here with
                        // DEVICE_ERR_INVALID_GET_COMMAND, unlike the byte overload, which returns
                        // success.
                        default:
                        {
                            return DEVICE_ERR_INVALID_GET_COMMAND;
                        }
                    }
                    break;
                }

                // The status byte at [2] is what WaitForStatus casts to ConfigAppStatus.
                case CMD_GET_APP_STATUS:
                {
                    if (m_DataReceived.Length < 3)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outInteger = m_DataReceived[2];
                    break;
                }

                // The value is the reply byte at [3].
                case CMD_SET_DATA_TRANSFER_MODE:
                {
                    if (m_DataReceived.Length < 4)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outInteger = m_DataReceived[3];
                    break;
                }

                case CMD_GET_FILE_SYSTEM_VERSION:
                {
                    if (m_DataReceived.Length != 2)
                    {
                        return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
                    }
                    outInteger = m_DataReceived[1];
                    break;
                }

                case CMD_LEAVE_CHARGING_SCREEN:
                case CMD_FACTORY_MODE:
                    break;

                default:
                {
                    return DEVICE_ERR_INVALID_COMMAND;
                }
            }
            return DEVICE_SUCCESS;
        }
        
        /// <summary>
        /// Builds the frame: STX, the payload with a DLE before each control byte, the checksum,
        /// then ETX. The checksum subtracts each byte and adds 256 whenever the result goes
        /// negative, which keeps it in 0..255 and makes the payload plus the checksum sum to 0 mod
        /// 256. Example: for payload {0x14, 0x00, 0x01} it goes 0-20 to 236, then 236, then 235
        /// (0xEB), giving the frame 02 14 00 01 EB 03.
        /// </summary>
        private int PackageMessage(byte[] inBuffer, ref byte[] outBuffer)
        {
            byte ch = 0;
            short chksum = 0;
            List<byte> data = new List<byte>();

            try
            {
                data.Add(STX);
                for (int i = 0; i <= inBuffer.Length - 1; i++)
                {
                    ch = inBuffer[i];
                    chksum -= Convert.ToInt16(ch);
                    // TRAP UNDERFLOW
                    if (chksum < 0)
                    {
                        chksum = Convert.ToInt16(256 + chksum);
                    }
                    // DOUBLE UP ON CONTROL CHARACTERS  
                    if (ch == STX | ch == ETX | ch == DLE)
                    {
                        data.Add(DLE);
                    }
                    data.Add(ch);
                }
                // The checksum is escaped like data: payload {0xFE} gives 0-254, which wraps to 2;
                // that equals STX, so the frame is 02 FE 10 02 03.
                if (chksum == STX | chksum == ETX | chksum == DLE)
                {
                    data.Add(DLE);
                }
                data.Add(Convert.ToByte(chksum));
                data.Add(ETX);

                outBuffer = data.ToArray();

                return DEVICE_SUCCESS;

            }
            catch (Exception)
            {   
            }
            // Reached only when an exception was swallowed above.
            return DEVICE_ERR_INTERNAL;
        }
        /// <summary>
        /// Both sides are truncated to whole seconds and compared with &gt;, so the default 30000
        /// ms counts as elapsed only after 31 whole seconds, and 5000 ms only after 6.
        /// </summary>
        private bool TimeOutElapsed()
        {
            return ((DateTime.Now.Ticks - m_StartTimeTicks) / 10000000) > (m_TimeoutMSecs / 1000);
        }

        /// <summary>
        /// Runs on the serial port's event thread and appends whatever is available to
        /// m_ReceivedBuffer. In binary mode each byte is echoed in hex. Once IsValidBAgMessage sees
        /// a complete frame it is unpacked into m_DataReceived, and the buffer is reset whether or
        /// not that succeeds; only success raises m_HaveReceivedData. In text mode each chunk is
        /// echoed as a dot and handed over unchanged, once m_HaveReceivedData has been cleared.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            int i;

            if ( m_expecting_bin_ag )
            {
                Console.Write( "Data Received: " );
            }
            // The size is fixed from BytesToRead at this moment; bytes that arrive later wait for
            // the next event.
            byte[] buffer = new byte[sp.BytesToRead];

            if ( m_expecting_bin_ag )
            {
                i = 0;
                while ( ( sp.BytesToRead > 0 ) && ( i < buffer.Length ) )
                {
                    buffer[i] = (byte)sp.ReadByte();
                    Console.Write( "0x{0:X2} ", buffer[i] );
                    i++;
                }
                Console.WriteLine( "" );
            }
            else
            {
                sp.Read( buffer, 0, buffer.Length );
                Console.Write( "." );
            }

            int previousLength = m_ReceivedBuffer.Length;

            Array.Resize(ref m_ReceivedBuffer, m_ReceivedBuffer.Length + buffer.Length);
            Array.Copy(buffer, 0, m_ReceivedBuffer, previousLength, buffer.Length);

            if ( m_expecting_bin_ag && IsValidBAgMessage( m_ReceivedBuffer ) )
            {
                if ( UnpackageMessage( m_ReceivedBuffer, ref m_DataReceived ) == DEVICE_SUCCESS )
                {
                    m_HaveReceivedData = true;
                }

                m_ReceivedBuffer = new byte[0];
            }
            else if ( m_expecting_bin_ag == false ) // Assume this has to be a text message.
            {
                while ( m_HaveReceivedData ) Thread.Sleep( 10 );

                m_DataReceived = m_ReceivedBuffer;
                m_ReceivedBuffer = new byte[0];

                m_HaveReceivedData = true;

            }
        }

        /// <summary>
        /// Checks only that a frame is complete; the checksum is left to UnpackageMessage. A
        /// trailing DLE ETX is an escaped ETX inside the data, so the frame is still open: 02 13 10
        /// 03 returns false and more bytes are awaited. By contrast, 02 13 10 10 03 ends with an
        /// escaped DLE and then the real ETX, and returns true.
        /// </summary>
        private bool IsValidBAgMessage( byte[] inBuffer )
        {
            int maxLength = inBuffer.Length;

            if ( maxLength < 4 )
            {
                return false;
            }

            if ( inBuffer[ 0 ] != STX )
            {
                return false;
            }
            else if ( ( inBuffer[ maxLength - 1 ] == ETX ) )
            {
                if ( ( inBuffer[ maxLength - 2 ] == DLE ) & ( ( inBuffer[ maxLength - 3 ] == DLE ) == false ) )
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strips STX, ETX and the DLE escapes, then recomputes the checksum over the unescaped
        /// payload with PackageMessage's subtract-and-wrap rule and compares it with the byte just
        /// before ETX. On a match, outBuffer becomes the payload length followed by the payload:
        /// frame 02 14 00 01 EB 03 gives {3, 0x14, 0x00, 0x01}.
        /// </summary>
        private int UnpackageMessage( byte[] inBuffer, ref byte[] outBuffer )
        {
            int chksum;
            int maxLength = inBuffer.Length;

            if ( maxLength < 4 )
            {
                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;
            }
            if ( ( inBuffer[0] != STX ) |
                 ( inBuffer[maxLength - 1] != ETX ) )
            {
               return DEVICE_ERR_INVALID_MESSAGE;
            }

            chksum = inBuffer[ maxLength - 2 ];
            short testSum = 0;

            List<byte> data = new List<byte>();
            try
            {
                bool bDLE = false;
                // Stops before the checksum byte. If the checksum was escaped, its DLE sits at the
                // last index of the loop and is consumed as an escape without adding data.
                for (int i = 1; i <= maxLength - 3; i++)
                {
                    // A DLE sets the escape state; the byte after it is kept whatever it is, so
                    // DLE DLE yields one DLE byte.
                    if ( ( inBuffer[ i ] == DLE ) && ( bDLE == false ) )
                    {
                        bDLE = true;
                    }
                    else
                    {
                        testSum -= Convert.ToInt16( inBuffer[ i ] );
                        if ( testSum < 0 )
                        {
                            testSum = Convert.ToInt16(256 + testSum);
                        }
                        data.Add( inBuffer[i] );
                        bDLE = false;
                    }
                }

                if ( testSum == chksum )
                {
                    // Resize outbuffer and
                    // insert data count as byte(0)
                    outBuffer = new byte[ data.Count + 1 ];
                    // Convert.ToByte throws for a payload longer than 255 bytes; the catch below
                    // turns that into DEVICE_ERR_INTERNAL.
                    outBuffer[ 0 ] = Convert.ToByte( data.Count );

                    // Copy data from 
                    for ( int i = 0; i <= data.Count - 1; i++ )
                    {
                        outBuffer[ i + 1 ] = data[ i ];
                    }
                }
                else
                {
                    return DEVICE_ERR_INVALID_CHECKSUM;
                }

                return DEVICE_SUCCESS;
            }
            catch ( Exception )
            {
            }

            return DEVICE_ERR_INTERNAL;
        }

        /// <summary>
        /// Checks a stored reply against the bytes that were sent. The reply must be exactly two
        /// bytes longer, byte 0 must equal the payload length, byte 1 must equal CMD_GET, and the
        /// rest must match sourceBytes in order. Example: sourceBytes {0x16, 5} passes against {3,
        /// 0x02, 0x16, 5}.
        /// </summary>
        private int CheckSetBytes(byte[] checkBytes,byte[] sourceBytes)
        {
            if ( sourceBytes.Length == 0 )
            {
                return DEVICE_ERR_INVALID_SET_COMMAND;
            }

            if (checkBytes.Length != (sourceBytes.Length + 2))
            {
                return DEVICE_ERR_INVALID_SET_COMMAND;
            }
            if (checkBytes[0] != ((checkBytes.Length - 1)))
            {
                return DEVICE_ERR_INVALID_SET_COMMAND;
            }
            if (checkBytes[1] != CMD_GET)
            {
                return DEVICE_ERR_INVALID_SET_COMMAND;
            }
            for (int i = 2; i <= checkBytes.Length - 1; i++)
            {
                if (checkBytes[i] != sourceBytes[i - 2])
                {
                    return DEVICE_ERR_INVALID_SET_COMMAND;
                }
            }
            return DEVICE_SUCCESS;
        }

        // Bag Mini Commands
        public int SetFactoryMode()
        {
            // Sends the DFU-mode sub-command. ProcessOutput(int) decodes no value for this
            // command, so the result is only success or an error code.
            int outValue = 0;
            int save_timeout = m_TimeoutMSecs;

            // reduce the read timeout to 5 secs to speed up detection if device not in either mode
            m_TimeoutMSecs = 5000;

            int ret = SendAndReceiveCommand( CMD_FACTORY_MODE, ref outValue, new byte[] { SUB_CMD_DFU_MODE } );
            // Restored right after the command so that later commands use the usual timeout.
            m_TimeoutMSecs = save_timeout;

            return ret;
        }

        /// <summary>
        /// The integer values double as the device's reply byte. SplitPartition can also come from
        /// a CMD_PARTITION_SPLIT_VERIFY reply byte.
        /// </summary>
        public enum FileSystemVersion
        {
            SinglePartition = 0,
            SplitPartition = 1,
            InternalEcc = 2,
            Invalid = 99,
        }

        /// <summary>
        /// Sends the query with no parameters and expects exactly one payload byte back. That byte
        /// maps to SplitPartition when it equals CMD_PARTITION_SPLIT_VERIFY, or is cast directly
        /// when it is a defined value (0, 1, 2 or 99). Anything else, including other errors,
        /// yields Invalid and false; a byte of 99 is defined, so it yields Invalid with true.
        /// </summary>
        public bool GetFileSystemVersion( out FileSystemVersion currentVersion )
        {
            byte [] inBytes = new byte [ 0 ];

            int ret = SendAndReceiveCommand( CMD_GET_FILE_SYSTEM_VERSION, ref inBytes, new byte[] { }, true );
            if ( ret == DEVICE_ERR_INVALID_COMMAND )
            {
                // File System version not supported by device, so it is 'version' 0
                currentVersion = FileSystemVersion.SinglePartition;
                return true;
            }
            else if ( ret == DEVICE_SUCCESS )
            {
                if ( inBytes.Length == 1 )
                {
                    if ( inBytes[ 0 ] == CMD_PARTITION_SPLIT_VERIFY )
                    {
                        currentVersion = FileSystemVersion.SplitPartition;
                        return true;
                    }

                    if ( Enum.IsDefined( typeof( FileSystemVersion ), (int) inBytes[ 0 ] ) == true )
                    {
                        currentVersion = (FileSystemVersion)inBytes[ 0 ];
                        return true;
                    }
                }
            }
            currentVersion = FileSystemVersion.Invalid;
            return false;
        }

        /// <summary>
        /// The result is discarded. ProcessOutput(byte) has no case for CMD_RESTORE_COMPLETED, so
        /// even an answered command decodes to DEVICE_ERR_INVALID_COMMAND.
        /// </summary>
        public void RestoreComplete()
        {
            byte[] inBytes = new byte[0];

            // Tell the device that restore has completed so that it can proceed with the update after it has committed it's file system.
            // We don't care if this command fails, because the device may not be in restore mode, which is expected by the device.
            SendAndReceiveCommand(CMD_RESTORE_COMPLETED, ref inBytes, new byte[] { }, true);
        }

        /// <summary>
        /// Returns the status byte (0..255) or a negative error code; WaitForStatus casts either
        /// one to ConfigAppStatus and tests the sign.
        /// </summary>
        public int GetAppStatus()
        {
            int outValue = 0;
            int ret = SendAndReceiveCommand(CMD_GET_APP_STATUS, ref outValue, new byte[] { });
            if (ret < 0)
            {
                return ret;
            }
            return outValue;
        }

        /// <summary>
        /// The parameter bytes are a leading 0, then 1 for on or 0 for off; on success the result
        /// is the reply byte at [3].
        /// </summary>
        public int SetDataTransferMode( bool isOn )
        {
            int outValue = 0;
            byte[] parameters = new byte[] { 0, (byte)(isOn ? 1 : 0) };
            int ret = SendAndReceiveCommand(CMD_SET_DATA_TRANSFER_MODE, ref outValue, parameters);
            if (ret < 0)
            {
                return ret;
            }
            return outValue;
        }

        /// <summary>
        /// No value is decoded for this command, so success returns 0.
        /// </summary>
        public int LeaveChargingScreen()
        {
            int outValue = 0;
            int ret = SendAndReceiveCommand(CMD_LEAVE_CHARGING_SCREEN, ref outValue, new byte[] { });
            if (ret < 0)
            {
                return ret;
            }
            return outValue;
        }

        /// <summary>
        /// Detaches the receive handler so that this loop is the only reader. It discards bytes
        /// until a one-second pause finds none, clears both receive buffers, then attaches the
        /// handler again. Each pass sleeps first, so a call takes at least one second even on a
        /// quiet port. m_port must be non-null.
        /// </summary>
        public void FlushSerialInput()
        {
            m_port.DataReceived -= new SerialDataReceivedEventHandler( DataReceivedHandler );

            // Though possibly unlikely, make sure we don't have lots of unexpected rx'd data waiting
            // to be read.
            bool done = false;
            while ( !done )
            {
                Thread.Sleep( 1000 );
                int bytesToRead = m_port.BytesToRead;
                if ( bytesToRead == 0 )
                {
                    done = true;
                }
                else
                {
                    byte[] b = new byte[ bytesToRead ];
                    m_port.Read( b, 0, bytesToRead );
                    Console.WriteLine( "Flushed" );
                }
            }

            m_DataReceived = new byte[ 0 ];
            m_ReceivedBuffer = new byte[ 0 ];

            // Connect relies on this line to attach the handler; detaching first above keeps
            // repeated calls from adding extra subscriptions.
            m_port.DataReceived += new SerialDataReceivedEventHandler( DataReceivedHandler );
        }

        /// <summary>
        /// Sends the file-query sub-command with a ten-minute timeout. The factory-mode bytes from
        /// ProcessOutput are split into a count byte and a UTF-8 file name, and a one-byte result
        /// gives an empty name. The ref outputs are written only on success.
        /// </summary>
        public int AskForUpgradableFile(ref string file_name, ref byte number_of_files)
        {
            // If power down is delayed, then we may have to wait for the autopower down to ocurr.
            // at maximum, we could have to wait for the maximum unit on time (2 mins.) before this command returns.
            const int powerDownTimeout = 600000; //10 minutes in ms
            byte[] outBytes = new byte[ 0 ];
            int save_timeout = m_TimeoutMSecs;
            m_TimeoutMSecs = powerDownTimeout;

            int ret = SendAndReceiveCommand( CMD_FACTORY_MODE, ref outBytes, new byte[ 1 ] { SUB_CMD_FILE_QUERY }, true );

            // Restored before the result is checked, so an error return does not leave later
            // commands with the long timeout.
            m_TimeoutMSecs = save_timeout;   
            
            if ( ret != DEVICE_SUCCESS )
                return ret;

            if ( outBytes.Length < 1 )
                return DEVICE_ERR_INVALID_MESSAGE_LENGTH;

            number_of_files = outBytes[0];
            file_name = new string( Encoding.UTF8.GetChars( outBytes, 1, outBytes.Length - 1 ) );

            return ret;
        }

        /// <summary>
        /// Downloads /FILE/&lt;name&gt; from the device through HttpClient over the same serial
        /// link and writes the body to local_file_name. Flushing first drops stale bytes; the
        /// handler that flush attaches is then detached so HttpClient alone reads the port, and the
        /// finally block reattaches it on every exit.
        /// </summary>
        public int GetFile( string device_file_name, string local_file_name)
        {
            if (m_port != null && m_port.IsOpen)
            {
                FlushSerialInput();
                StreamWriter sw = null;
                try
                {
                    m_port.DataReceived -= new SerialDataReceivedEventHandler( DataReceivedHandler );

                    // This StreamWriter constructor creates the file or overwrites an existing
                    // one.
                    sw = new StreamWriter( local_file_name );

                    HttpClient httpClient = new HttpClient( m_port,
                                                            new HttpClient.ProgressUpdate( HttpReceiveProgressHandler ),
                                                            new HttpClient.ProgressUpdate( HttpSendProgressHandler ),
                                                            new HttpClient.VerificationHandler( HttpSendVerificationHandler ) );

                    // The body goes to sw.BaseStream directly, so the writer's text encoding never
                    // applies to it.
                    HttpClient.Error err = httpClient.Get( "/FILE/" + device_file_name, true, sw.BaseStream );

                    sw.Close();

                    // Only these three errors are mapped; every other value, eOK included, falls
                    // through to DEVICE_SUCCESS.
                    switch ( err )
                    {
                        case HttpClient.Error.eNO_RESPONSE:
                            return DEVICE_ERR_TIME_OUT;

                        case HttpClient.Error.eINVALID_RESPONSE:
                            return DEVICE_ERR_INVALID_MESSAGE;

                        case HttpClient.Error.eINTERNAL_ERROR:
                            return DEVICE_ERR_INTERNAL;
                    }
                }
                catch ( TimeoutException )
                {
                    return DEVICE_ERR_TIME_OUT;
                }
                catch ( IOException )
                {
                    return DEVICE_ERR_INTERNAL;
                }
                finally
                {
                    if ( sw != null )
                        sw.Close();
                    m_port.DataReceived += new SerialDataReceivedEventHandler( DataReceivedHandler );
                }
            }
            else
                return DEVICE_ERR_PORT_NOT_OPEN;
            return DEVICE_SUCCESS;
        }

        /// <summary>
        /// Converts byte counts into a truncated percentage for SendFileProgressHandler: 512 of
        /// 2048 gives 25. No callback is made when the total is zero or no handler is set.
        /// </summary>
        private void HttpReceiveProgressHandler( int total_size, int current_rx_count )
        {
            if ( ( SendFileProgressHandler != null ) && ( total_size != 0 ) )
            {
                this.SendFileProgressHandler( (int)(((float)current_rx_count / (float)total_size) * 100) );
            }
        }

        /// <summary>
        /// Same conversion as HttpReceiveProgressHandler; GetFile passes it as the second progress
        /// callback.
        /// </summary>
        private void HttpSendProgressHandler( int total_size, int current_rx_count )
        {
            if ( ( SendFileProgressHandler != null ) && ( total_size != 0 ) )
           {
                this.SendFileProgressHandler( (int)(((float)current_rx_count / (float)total_size) * 100) );
            }
        }

        /// <summary>
        /// Forwards the value to SendFileVerificationHandler only once it reaches 60000; smaller
        /// values are dropped.
        /// </summary>
        private void HttpSendVerificationHandler( int time )
        {
            const int verifyTimeout = 60000;
            
            if ( ( SendFileVerificationHandler != null ) && ( time >= verifyTimeout ) )
            {
                this.SendFileVerificationHandler( time );
            }
        }

        public delegate void ProgressHandler( int percent );
        /// <summary>
        /// Receives the percentages computed by the Http progress handlers during GetFile and
        /// PostFile; it may be left null.
        /// </summary>
        public ProgressHandler SendFileProgressHandler
        {
            set;
            get;
        }

        public delegate void VerificationHandler( int time );
        public VerificationHandler SendFileVerificationHandler
        {
            set;
            get;
        }

        /// <summary>
        /// Uses a fixed timeout of 10000 for HttpClient.Post.
        /// </summary>
        public int PostFile( string device_file_name, Stream file_stream )
        {
            return PostFile( device_file_name, file_stream, 10000 );
        }

        /// <summary>
        /// Uploads the stream to /FILE/&lt;name&gt; through HttpClient. Unlike GetFile it does not
        /// flush first: it only detaches the receive handler for the transfer and reattaches it in
        /// finally. Any HttpClient error other than eOK becomes DEVICE_ERR_INTERNAL,
        /// TimeoutException and IOException are mapped, and other exceptions propagate. Both
        /// progress callbacks go to HttpReceiveProgressHandler.
        /// </summary>
        public int PostFile( string device_file_name, Stream file_stream, int timeout )
        {
            if ( m_port != null && m_port.IsOpen )
            {
                try
                {
                    m_port.DataReceived -= new SerialDataReceivedEventHandler( DataReceivedHandler );

                    HttpClient httpClient = new HttpClient( m_port,
                                                            new HttpClient.ProgressUpdate( HttpReceiveProgressHandler ),
                                                            new HttpClient.ProgressUpdate( HttpReceiveProgressHandler ),
                                                            new HttpClient.VerificationHandler( HttpSendVerificationHandler ) );

                    HttpClient.Error err = httpClient.Post( "/FILE/" + device_file_name, true, file_stream, timeout );

                    if ( err != HttpClient.Error.eOK )
                    {
                        return DEVICE_ERR_INTERNAL;
                    }
                }
                catch ( TimeoutException )
                {
                    return DEVICE_ERR_TIME_OUT;
                }
                catch ( IOException )
                {
                    return DEVICE_ERR_INTERNAL;
                }
                finally
                {
                    m_port.DataReceived += new SerialDataReceivedEventHandler( DataReceivedHandler );
                }
            }
            else
                return DEVICE_ERR_PORT_NOT_OPEN;
            return DEVICE_SUCCESS;
        }

        public int PostDatabaseFile( string device_file_name, string local_file_name )
        {
            if ( File.Exists( local_file_name ) == false )
            {
                return UPDATER_ERR_FILE_NOT_FOUND;
            }

            long file_size = new FileInfo( local_file_name ).Length;
            // Allows 60000 per MiB of file size, truncated: a 5 MiB (5242880-byte) file gets
            // 5242880 * 60000 / 1048576 = 300000, and files under 18 bytes get 0.
            int post_file_timeout = (int)(file_size * ( 60 * 1000 ) / (1024 * 1024)) ;

            // The StreamReader only opens the file: its BaseStream supplies the raw bytes, and the
            // using block closes it once the post returns.
            using ( StreamReader sr = new StreamReader( local_file_name ) )
            {
                return PostFile( device_file_name, sr.BaseStream, post_file_timeout );
            }
        }

        /// <summary>
        /// Same as PostDatabaseFile, but with PostFile's fixed default timeout instead of one
        /// scaled to the file size.
        /// </summary>
        public int PostFile(string device_file_name, string local_file_name)
        {
            if (File.Exists(local_file_name) == false)
            {
                return UPDATER_ERR_FILE_NOT_FOUND;
            }

            using (StreamReader sr = new StreamReader(local_file_name))
            {
                return PostFile( device_file_name, sr.BaseStream);
            }
        }

        #region IDisposable Support
        private bool m_disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only a call with disposing true closes the port; m_disposedValue makes any later call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    Close();
                }

                m_disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
