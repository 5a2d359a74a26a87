/*
 * Builds and sends command messages to a connected device and decodes the device's replies into
 * events and callbacks. Every outgoing command becomes a child of a CLDMessage with command 0.
 * That message is handed to the send delegate installed through SetSendMessageFunction, with a
 * flag that selects the secure path. Incoming bytes go through Handler, which splits them into
 * component messages with a shared CLDProcessor and dispatches on each command number, checking
 * lengths before decoding fixed layouts. All state is static: the send and system-info delegates,
 * the secure messaging handlers, the test counter and the events, so every caller shares one
 * device link.
 */
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.SystemSecurity;
using Seldelio.ZENDAVIK.Support.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    /// <summary>
    /// All members are static and the class holds no per-instance state, so installing a delegate
    /// or subscribing to an event affects every user in the process.
    /// </summary>
    public class SystemInteraction
    {
        #region Product ID Data

        /// <summary>
        /// Max length of data in the technician supplied secret field
        /// </summary>
        private const int PROD_ID_MAX_SECRET_LEN = 20;

        /// <summary>
        /// Max length of data in the technician data field
        /// </summary>
        private const int PROD_ID_MAX_DATA_LEN = 20;

        #endregion Product ID Data

        #region User Login

        /// <summary>
        /// Max username length (string, stored in 51 bytes so we have space for null terminator)
        /// </summary>
        private const int USER_USERNAME_MAX_LEN = 50;

        /// <summary>
        /// Max password length (string, store in 51 bytes so we have space for null terminator)
        /// </summary>
        private const int USER_PASSWORD_MAX_LEN = 50;

        /// <summary>
        /// Max host computer name length
        /// </summary>
        private const int USER_HOST_COMPUTER_NAME_MAX_LEN = 30;

        /// <summary>
        /// Size of login timestamp in bytes
        /// </summary>
        private const int USER_LOGIN_TIMESTAMP_LEN = 8;

        #endregion User Login

        /// <summary>
        /// Shared parser that Handler uses to split raw receive buffers into component messages;
        /// every Handler call goes through this one instance.
        /// </summary>
        private static CLDProcessor cldProcessor = new CLDProcessor();

        /// <summary>
        /// Running counter for DoTestCmd; it starts at zero and advances once for each call that
        /// does not pass an explicit value.
        /// </summary>
        private static int testVal = 0;

        /// <summary>
        /// Target of every outgoing message; until SetSendMessageFunction assigns it, SendMessage
        /// drops messages and returns -1.
        /// </summary>
        private static UGASCommon.SendMessageToDeviceDelegate SendMessageFunction;
        /// <summary>
        /// Receives the string-keyed system information that Handler decodes (version, serial
        /// number, configuration, operating time, final variant); while it is null those replies
        /// are discarded.
        /// </summary>
        private static SystemInformationUpdatedDelegate SystemInfoUpdatedFunction;

        /// <summary>
        /// Signature for the three secure messaging callbacks, which receive the raw data bytes of
        /// the matching reply with no decoding.
        /// </summary>
        public delegate void GenericSecureMessagingHandlerDelegate(List<byte> data);

        /// <summary>
        /// Set together with the next two by InstallSecureMessagingHandlers; Handler forwards
        /// replies 0x43, 0x44 and 0x45 to them and drops a reply whose handler is null.
        /// </summary>
        private static GenericSecureMessagingHandlerDelegate sharedKeyExchangeHandler;
        private static GenericSecureMessagingHandlerDelegate secureAuthTokenPlainHandler;
        private static GenericSecureMessagingHandlerDelegate secureAuthTokenSignedHandler;

        /// <summary>
        /// Values of the single status byte in a 0x0F product data operation reply; Handler acts
        /// only on NonCachedReadComplete.
        /// </summary>
        private enum ProductDataRequestResponse
        {
            WriteFailed = 0,
            DataNotAvailable = 1,
            BadIdentifier = 2,
            WriteSucceesed = 3,
            NonCachedReadComplete = 4
        }

        /// <summary>
        /// Command numbers sent as the two-byte payload of a Request and matched as raw numbers by
        /// Handler; decimal and hex values share one number space, so SystemVersion 21 is the 0x15
        /// case in Handler.
        /// </summary>
        public enum ProtocolCommands
        {
            Request = 0x00,
            RealTimeClock = 0x03,
            VersionInfo = 0x04,
            ReadProductData = 13,
            WriteProductData = 14,
            ProductDataOperationResponse = 15,
            SystemVersion = 21, SerialNumber = 22, ConfigurationInformation = 23,
            KeepAlive = 24,
            EnterBootMode = 26,
            EnterRunMode = 27,
            ForceProductIdDataRead = 29,
            ReportedErrorState = 30,
            SystemReboot = 32,
            CANBitRates = 0x31,
            ElapsedOperatingTime = 0x32,
            ModuleIDData = 0x33,
            ClearModuleIDCache = 0x34,
            ModuleIDProbe = 0x37,
            ModuleIDDataComplete = 0x38,
            RequestModuleReprogram = 0x3C,
            ModuleOperationState = 0x3D,
            TestCommand = 62,
            UserEffectivePermissionTable = 0x3F,
            UserLoggedInUser = 0x40,
            UserLogout = 0x41,
            UserLogin = 0x42,
            ExchangeSharedKey = 0x43,
            ExchangeAuthKeyPlain = 0x44,
            ExchangeAuthKeySigned = 0x45,
            PendingProgrammingOperations = 0x47,
            MissingModules = 0x4A,
            InstallLicence = 0x4B,
            QueryLicenceState = 0x4C,
            InstallLicenceResult = 0x4D,
            FeatureStateSummary = 0x4F,
            CancelModuleReprogram = 0x50
        }

        /// <summary>
        /// Raised from Handler with the operating mode decoded from a keep-alive reply; like every
        /// event here it runs synchronously on the thread that calls Handler.
        /// </summary>
        public static event KeepAliveReceivedDelegate KeepAliveReceived;

        public static event ProductIdDataChangedDelegate ProductIdDataChanged;

        public static event ActiveTargetErrorsChangedDelegate ActiveTargetErrorsChanged;

        /// <summary>
        /// Raised only for non-empty 0x31 replies, with a map from bus to bit rate.
        /// </summary>
        public static event CANBitRatesReceivedDelegate CANBitRatesReceived;

        public delegate void ModuleIdentificationDataReceivedDelegate(ModuleIdentificationData id);

        /// <summary>
        /// Raised once for each 0x33 reply of exactly 3627 bytes.
        /// </summary>
        public static event ModuleIdentificationDataReceivedDelegate ModuleIdentificationDataReceived;

        public delegate void ModuleIdentificationDataCompleteDelegate();

        public static event ModuleIdentificationDataCompleteDelegate ModuleIdentificationDataComplete;

        /// <summary>
        /// Raised only for 4-byte 0x3D replies whose bus byte maps to a known bus;
        /// percentageComplete is the raw fourth byte.
        /// </summary>
        public delegate void ModuleOperationStateChangedDelegate(int address, TargetCANBus busId, ModuleOperationState state, int percentageComplete);

        public static event ModuleOperationStateChangedDelegate ModuleOperationStateChanged;

        public static event PendingModuleProgrammingOperationsReceivedDelegate PendingModuleProgrammingOperationsReceived;

        /// <summary>
        /// Raised for 0x40 replies; permissions is a newly constructed table that is only
        /// deserialised when the reply carries bytes past offset 106.
        /// </summary>
        public delegate void UserLoginStateChangedDelegate(int userId, string username, string displayName, Seldelio.ZENDAVIK.Support.SystemSecurity.EffectivePermissionTable permissions);

        public static event UserLoginStateChangedDelegate UserLoginStateChanged;

        public static event UserEffectivePermissionTableChangedDelegate UserEffectivePermissionTableChanged;

        public static event MissingSystemModuleDataReceivedDelegate MissingSystemModuleDataReceived;

        public static event ProductLicenceStateReceivedDelegate ProductLicenceStateReceived;

        public static event ProductLicenceInstallationResultDelegate ProductLicenceInstallationResultReceived;

        public delegate void FeatureStateSummaryChangedDelegate(Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature.SummaryData summary);

        public static event FeatureStateSummaryChangedDelegate FeatureStateSummaryChanged;

        /// <summary>
        /// Send a Shared Key ZENDAVIK secure messaging protocol message
        /// containing a shared encryption key
        /// </summary>
        /// <param name="key">Data Key as byte array</param>
        public static void ExchangeSharedKey(byte[] key)
        {
            // The length is cast to ushort, so it matches the data only for keys of up to 65535
            // bytes; the message goes out on the default non-secure path.
            var messageC0 = new CLDMessage() { Command = 0x43, Data = key.ToList(), Length = (ushort)key.Length};
            var baseMessage = new CLDMessage() { Command = 0 };
            baseMessage.AddChild(messageC0);
            SendMessage(baseMessage);
        }

        /// <summary>
        /// Send a Auth Token ZENDAVIK secure messaging protocol message
        /// containing a signed authentication token
        /// </summary>
        /// <param name="key">Data as byte array</param>
        public static void ExchangeSignedAuthToken(byte[] key)
        {
            // Same framing as ExchangeSharedKey but with command 0x45; Handler routes 0x45 replies
            // to the signed auth token handler.
            var messageC5 = new CLDMessage() { Command = 0x45, Data = key.ToList(), Length = (ushort)key.Length };
            var baseMessage = new CLDMessage() { Command = 0 };
            baseMessage.AddChild(messageC5);
            SendMessage(baseMessage);
        }

        /// <summary>
        /// Asks the device for command 0x43 through a plain Request rather than sending a key; the
        /// device's 0x43 reply then reaches the shared key handler through Handler.
        /// </summary>
        public static int RequestSecureSessionStart()
        {
            return Request(ProtocolCommands.ExchangeSharedKey);
        }

        /// <summary>
        /// Requests 0x4F; Handler decodes the reply into a FeatureStateSummaryChanged event.
        /// </summary>
        public static int RequestFeatureStateSummary()
        {
            return Request(ProtocolCommands.FeatureStateSummary);
        }

        /// <summary>
        /// Send a V1 Protocol Keep alive command
        /// </summary>
        public static void KeepAlive()
        {
            // Empty 0x18 message; Handler decodes the keep-alive reply and reports the device's
            // operating mode through KeepAliveReceived.
            var message = new CLDMessage() { Command = 0x18, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage);
        }

        /// <param name="sharedKey">Shared key established</param>
        /// <param name="plainAuth">Established plain text session authencication is permitted now</param>
        /// <param name="signedAuth">Established signed (image readout access level) authencication is permitted now</param>
        public static void InstallSecureMessagingHandlers(GenericSecureMessagingHandlerDelegate sharedKey,
            GenericSecureMessagingHandlerDelegate plainAuth, GenericSecureMessagingHandlerDelegate signedAuth)
        {
            // The three handlers are replaced together; passing null for one turns off forwarding
            // of that reply.
            sharedKeyExchangeHandler = sharedKey;
            secureAuthTokenPlainHandler = plainAuth;
            secureAuthTokenSignedHandler = signedAuth;
        }

        /// <summary>
        /// Sends a test command (cmd 62, which has no function other than to test transactions)
        /// to the device. The command data field contains 4 bytes that are incremented (in software)
        /// by 1 for each call to DoTestCmd. This allows us to confirm that the commands are being recieved
        /// in the correct order and no commands have been skipped.
        /// </summary>
        /// <param name="secure">Secure flag</param>
        /// <param name="val">If specified, the data field is set to this value instead </param>
        public static void DoTestCmd(bool secure, int val = -1)
        {
            CLDMessage m = new CLDMessage();
            m.Command = 0x3E;
            m.Data = new List<byte>();
            // With no value given, the first call sends 00 00 00 00 and the second sends 01 00 00
            // 00 as four little-endian bytes. Passing -1 explicitly also uses the counter, and a
            // given value leaves the counter untouched.
            m.Data.AddRange(ByteStuffing.PrimitiveToLittleArray((int)(val == -1 ? testVal++ : val)));
            m.Length = 4;
            var mm = new CLDMessage() { Command = 0 };
            mm.AddChild(m);
            SendMessage(mm, secure);
        }

        public static void EnterBootMode()
        {
            // Sends an empty 0x1A command on the non-secure path; Handler has no case for a 0x1A
            // reply.
            var message = new CLDMessage() { Command = 0x001A, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void EnterRunMode()
        {
            // Same form as EnterBootMode but with command 0x1B.
            var message = new CLDMessage() { Command = 0x001B, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void SystemReboot()
        {
            // The request carries this fixed 32-bit value as four little-endian bytes together
            // with command 0x20.
            List<byte> reqData = ByteStuffing.PrimitiveToLittleArray<UInt32>(0x4A652448);
            var message = new CLDMessage() { Command = 0x0020, Data = reqData, Length = 4 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void ForceProductIdDataRead()
        {
            // Sends 0x1D with no data. Separately, Handler answers any 0x0F reply holding
            // NonCachedReadComplete by requesting the product data, which then arrives as a 0x0D
            // reply.
            var message = new CLDMessage() { Command = 0x1D, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void ProbeModuleIdentificationData()
        {
            // Sends 0x37 with no data and discards the send result; ModuleIDForceProbe sends the
            // same message but returns that result.
            var message = new CLDMessage() { Command = 0x37, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void RequestModuleReprogram(int address, TargetCANBus busId)
        {
            // The bus goes out zero-based, one less than TargetCANBusToBusNum, which matches
            // Handler adding one to the bus bytes it receives; the address is truncated to its low
            // byte.
            var message = new CLDMessage() { Command = 0x3C, Data = new List<byte>() { (byte)address, (byte)(Utils.TargetCANBusToBusNum(busId) - 1) }, Length = 2 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static void CancelModuleReprogram(int address, TargetCANBus busId)
        {
            // Same two-byte layout of address and zero-based bus as RequestModuleReprogram, with
            // command 0x50.
            var message = new CLDMessage() { Command = 0x50, Data = new List<byte>() { (byte)address, (byte)(Utils.TargetCANBusToBusNum(busId) - 1) }, Length = 2 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, false);
        }

        public static int WriteProductData(byte id, string secret, string data)
        {
            // The text is converted with Encoding.ASCII, which replaces characters outside ASCII
            // with '?'.
            return WriteProductData(id, secret, Encoding.ASCII.GetBytes(data));
        }

        public static int WriteProductData(byte id, string secret, byte[] data)
        {
            // Returns -1 when either field is too long or no send function is installed; otherwise
            // it returns whatever the send function returns.
            int res = -1;

            // The secret is checked by character count and the data by byte count, both against
            // 20; a null secret or null data throws here.
            if (secret.Length <= PROD_ID_MAX_SECRET_LEN && data.Length <= PROD_ID_MAX_DATA_LEN)
            {
                byte[] buf_secret = new byte[PROD_ID_MAX_SECRET_LEN];
                Array.Clear(buf_secret, 0, PROD_ID_MAX_SECRET_LEN);
                // Copies secret.Length bytes of the ASCII encoding; the rest of the 20-byte buffer
                // stays zero.
                Array.Copy(Encoding.ASCII.GetBytes(secret), buf_secret, secret.Length);

                byte[] buf_data = new byte[PROD_ID_MAX_DATA_LEN];
                Array.Clear(buf_data, 0, PROD_ID_MAX_DATA_LEN);
                Array.Copy(data, buf_data, data.Length);

                // The payload is 43 bytes: id, secret length, data length, 20 padded secret bytes,
                // then 20 padded data bytes. For example, id 5, secret "ab" and data "xyz" give 05
                // 02 03, then 'a' 'b' and 18 zeros, then 'x' 'y' 'z' and 17 zeros.
                List<byte> outByteArr = new List<byte>();
                outByteArr.Add(id);
                outByteArr.Add((byte)secret.Length);
                outByteArr.Add((byte)data.Length);
                outByteArr.AddRange(buf_secret);
                outByteArr.AddRange(buf_data);

                var message = new CLDMessage() { Command = 14, Data = new List<byte>(outByteArr), Length = (ushort)outByteArr.Count };
                var baseMessage = new CLDMessage() { Command = 0 };
                baseMessage.AddChild(message);
                res = SendMessage(baseMessage, false);
            }
            return res;
        }

        public static void SetSysInfoUpdateFunction(SystemInformationUpdatedDelegate s)
        {
            // Stores the callback Handler uses for string system information; a later call
            // replaces the earlier one.
            SystemInfoUpdatedFunction = s;
        }

        public static void SetSendMessageFunction(UGASCommon.SendMessageToDeviceDelegate s)
        {
            SendMessageFunction = s;
        }

        /// <summary>
        /// Every outgoing message passes through here. The secure flag goes unchanged to the
        /// installed function, and a result of -1 means nothing was sent because no function is
        /// installed.
        /// </summary>
        private static int SendMessage(CLDMessage m, bool secure = false)
        {
            int ret = -1;
            if (SendMessageFunction != null)
            {
                ret = SendMessageFunction(m, secure);
            }
            return ret;
        }

        public static int GetMissingModuleSummary()
        {
            // Each of these getters is a single Request. The reply arrives later through Handler,
            // not as the return value, which is only the send result; here it comes back as 0x4A.
            return Request(ProtocolCommands.MissingModules);
        }

        public static int GetSystemVersionInformation()
        {
            return Request(ProtocolCommands.SystemVersion);
        }

        public static int GetSerialNumber()
        {
            return Request(ProtocolCommands.SerialNumber);
        }

        /// <summary>
        /// The reply is the 0x0D product ID block, which Handler decodes only when it is at least
        /// 136 bytes long.
        /// </summary>
        public static int GetProductIdData()
        {
            return Request(ProtocolCommands.ReadProductData);
        }

        public static int GetConfigurationInfo()
        {
            return Request(ProtocolCommands.ConfigurationInformation);
        }

        /// <summary>
        /// The 0x31 reply holds one rate code per bus.
        /// </summary>
        public static int GetCANBitRates()
        {
            return Request(ProtocolCommands.CANBitRates);
        }

        public static int GetElapsedOperatingTime()
        {
            return Request(ProtocolCommands.ElapsedOperatingTime);
        }

        /// <summary>
        /// Requests 0x33; Handler raises ModuleIdentificationDataReceived for each full-length 0x33
        /// reply and ModuleIdentificationDataComplete on 0x38.
        /// </summary>
        public static int GetCachedModuleIDData()
        {
            return Request(ProtocolCommands.ModuleIDData);
        }

        public static int ModuleIDForceProbe()
        {
            // Sends the same empty 0x37 message as ProbeModuleIdentificationData, but returns the
            // send result.
            var message = new CLDMessage() { Command = 0x0037, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            return SendMessage(baseMessage, false);
        }

        public static void UserLogin(string username, string password)
        {
            // The 141-byte buffer holds the username at 0 to 49 with a zero at 50, the password at
            // 51 to 100 with a zero at 101, the host name at 102 to 131 with a zero at 132, and an
            // 8-byte timestamp at 133 to 140.
            var reqArrayUnstuffed = new byte[USER_USERNAME_MAX_LEN + 1 + USER_PASSWORD_MAX_LEN + 1 + USER_HOST_COMPUTER_NAME_MAX_LEN + 1 + USER_LOGIN_TIMESTAMP_LEN];

            for (var i = 0; i < reqArrayUnstuffed.Length; i++)
                reqArrayUnstuffed[i] = 0;

            // Non-ASCII characters become '?'. Longer values are cut to the field size below, so a
            // 60-character username sends only its first 50 bytes.
            var usernameArr = Encoding.ASCII.GetBytes(username);
            var passwordArr = Encoding.ASCII.GetBytes(password);
            // The host name is the local machine name, cut to 30 bytes.
            var machineNameArr = Encoding.ASCII.GetBytes(Environment.MachineName);

            var copyIndex = 0;
            Array.Copy(usernameArr, 0, reqArrayUnstuffed, copyIndex, Math.Min(usernameArr.Length, USER_USERNAME_MAX_LEN));
            copyIndex += USER_USERNAME_MAX_LEN + 1;

            Array.Copy(passwordArr, 0, reqArrayUnstuffed, copyIndex, Math.Min(passwordArr.Length, USER_PASSWORD_MAX_LEN));
            copyIndex += USER_PASSWORD_MAX_LEN + 1;

            Array.Copy(machineNameArr, 0, reqArrayUnstuffed, copyIndex, Math.Min(machineNameArr.Length, USER_HOST_COMPUTER_NAME_MAX_LEN));
            copyIndex += USER_HOST_COMPUTER_NAME_MAX_LEN + 1;

            // The current UTC time goes through ConvertToUnixTimestamp, and the first 8 bytes of
            // its little-endian form fill the timestamp field.
            Array.Copy(ByteStuffing.PrimitiveToLittleArray(Utils.ConvertToUnixTimestamp(DateTime.UtcNow)).ToArray(), 0,
                reqArrayUnstuffed, copyIndex, USER_LOGIN_TIMESTAMP_LEN);
            copyIndex += USER_LOGIN_TIMESTAMP_LEN;

            var message = new CLDMessage() { Command = 0x42, Data = reqArrayUnstuffed.ToList(), Length = (ushort)reqArrayUnstuffed.Length };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            // Login goes out on the secure path; Handler decodes logged-in user data from 0x40
            // replies.
            SendMessage(baseMessage, true);
        }

        public static void UserLoginSpecial(string username, List<byte> password)
        {
            // Uses the same 141-byte layout as UserLogin, but the password field takes the given
            // bytes unchanged, cut to 50, with no ASCII encoding.
            var reqArrayUnstuffed = new byte[USER_USERNAME_MAX_LEN + 1 + USER_PASSWORD_MAX_LEN + 1 + USER_HOST_COMPUTER_NAME_MAX_LEN + 1 + USER_LOGIN_TIMESTAMP_LEN];

            for (var i = 0; i < reqArrayUnstuffed.Length; i++)
                reqArrayUnstuffed[i] = 0;

            var usernameArr = Encoding.ASCII.GetBytes(username);
            var machineNameArr = Encoding.ASCII.GetBytes(Environment.MachineName);

            var copyIndex = 0;
            Array.Copy(usernameArr, 0, reqArrayUnstuffed, copyIndex, Math.Min(usernameArr.Length, USER_USERNAME_MAX_LEN));
            copyIndex += USER_USERNAME_MAX_LEN + 1;

            Array.Copy(password.ToArray(), 0, reqArrayUnstuffed, copyIndex, Math.Min(password.Count, USER_PASSWORD_MAX_LEN));
            copyIndex += USER_PASSWORD_MAX_LEN + 1;

            Array.Copy(machineNameArr, 0, reqArrayUnstuffed, copyIndex, Math.Min(machineNameArr.Length, USER_HOST_COMPUTER_NAME_MAX_LEN));
            copyIndex += USER_HOST_COMPUTER_NAME_MAX_LEN + 1;

            Array.Copy(ByteStuffing.PrimitiveToLittleArray(Utils.ConvertToUnixTimestamp(DateTime.UtcNow)).ToArray(), 0,
                reqArrayUnstuffed, copyIndex, USER_LOGIN_TIMESTAMP_LEN);
            copyIndex += USER_LOGIN_TIMESTAMP_LEN;

            var message = new CLDMessage() { Command = 0x42, Data = reqArrayUnstuffed.ToList(), Length = (ushort)reqArrayUnstuffed.Length };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, true);
        }

        public static void UserLogout()
        {
            // Sent on the secure path with no data.
            var message = new CLDMessage() { Command = 0x41, Data = new List<byte>(), Length = 0 };
            var baseMessage = new CLDMessage() { Command = 0x0000 };
            baseMessage.AddChild(message);
            SendMessage(baseMessage, true);
        }

        public static int UserGetLoggedInUserData()
        {
            // Requests 0x40; Handler turns a reply of at least 106 bytes into
            // UserLoginStateChanged.
            return Request(ProtocolCommands.UserLoggedInUser);
        }

        private static int Request(ProtocolCommands cmd)
        {
            // Wraps a 0x0000 child, whose two data bytes are cmd in little-endian order, inside
            // another 0x0000 message. For example, SerialNumber (22) gives data 16 00. The result
            // is the send function's return value, or -1.
            var reqInternal = new CLDMessage() { Command = 0x0000, Data = new List<byte>(), Length = 2 };
            reqInternal.Data.AddRange(ByteStuffing.PrimitiveToLittleArray((ushort)cmd).GetRange(0, 2));
            var reqMsg = new CLDMessage() { Command = 0x0000 };
            reqMsg.AddChild(reqInternal);

            return SendMessage(reqMsg, false);
        }

        public static int SetTargetRealTimeClock(DateTime rtc)
        {
            // Eight bytes: second, minute, hour, day, month, two little-endian year bytes, then
            // DayOfWeek from 0 for Sunday to 6 for Saturday. The fields are taken from rtc without
            // converting its Kind, so the device receives whatever clock the caller passes.
            var reqInternal = new CLDMessage() { Command = 0x0003, Data = new List<byte>(), Length = 0x08 };
            reqInternal.Data.Add((byte)rtc.Second);
            reqInternal.Data.Add((byte)rtc.Minute);
            reqInternal.Data.Add((byte)rtc.Hour);
            reqInternal.Data.Add((byte)rtc.Day);
            reqInternal.Data.Add((byte)rtc.Month);
            reqInternal.Data.AddRange(ByteStuffing.PrimitiveToLittleArray(rtc.Year).GetRange(0, 2));
            reqInternal.Data.Add((byte)rtc.DayOfWeek);
            var reqMsg = new CLDMessage() { Command = 0x0000 };
            reqMsg.AddChild(reqInternal);

            return SendMessage(reqMsg, false);
        }

        public static bool InstallProductLicence(string licence)
        {
            // Returns false only when an exception is thrown, for example when licence is null or
            // not valid Base64; it returns true even when no send function is installed and
            // nothing is sent.
            try
            {
                var message = new CLDMessage() { Command = 0x4B, Data = new List<byte>(), Length = 0 };
                message.Data.AddRange(Convert.FromBase64String(licence));
                var baseMessage = new CLDMessage() { Command = 0x0000 };
                baseMessage.AddChild(message);
                SendMessage(baseMessage, false);
                return true;
            }
            catch
            {
            }
            return false;
        }

        public static int QueryProductLicenceState()
        {
            // The 0x4C reply carries a state byte and a 36-byte UID and raises
            // ProductLicenceStateReceived.
            return Request(ProtocolCommands.QueryLicenceState);
        }

        #region Response Messages

        /// <summary>
        /// Takes one receive buffer, which may hold several component messages, and dispatches each
        /// one by command number. Replies with unexpected lengths are dropped silently, and for
        /// some commands exceptions from the system-info callback are swallowed. Length checks use
        /// message.Length while the reads index message.Data, so decoding assumes the two agree.
        /// </summary>
        public static void Handler(List<byte> rawData)
        {
            foreach (var message in cldProcessor.CLDGetComponents(rawData, false, false, true))
            {
                switch (message.Command)
                {
                    // Supported command
                    case 0x0018: // Keep alive
                        // Mode bytes 0 to 3 map to Inactive, Run, Programming and StartingUp. Any
                        // other value, or an empty reply, reports Unknown, and the event is raised
                        // in every case.
                        TargetOperatingMode mode = TargetOperatingMode.Unknown;
                        if (message.Length >= 1)
                        {
                            switch (message.Data[0])
                            {
                                case 0:
                                    mode = TargetOperatingMode.Inactive;
                                    break;

                                case 1:
                                    mode = TargetOperatingMode.Run;
                                    break;

                                case 2:
                                    mode = TargetOperatingMode.Programming;
                                    break;

                                case 3:
                                    mode = TargetOperatingMode.StartingUp;
                                    break;
                            }
                        }
                        KeepAliveReceived?.Invoke(mode);
                        break;

                    case 0x0015: // string system version
                        try
                        {
                            // The whole data is decoded as ASCII with no trimming, so trailing
                            // zero bytes stay in the string.
                            if (SystemInfoUpdatedFunction != null)
                                SystemInfoUpdatedFunction(new Dictionary<SystemInfoType, string>()
                                        { { SystemInfoType.SystemVersion,
                                                Encoding.ASCII.GetString(message.Data.ToArray()) } });
                        }
                        catch
                        {
                        }
                        break;

                    case 0x0016: // string serial number
                        try
                        {
                            // Decoded like the system version; any exception, including one from
                            // the callback, is ignored.
                            if (SystemInfoUpdatedFunction != null)
                                SystemInfoUpdatedFunction(new Dictionary<SystemInfoType, string>()
                                        { { SystemInfoType.SerialNumber,
                                                Encoding.ASCII.GetString(message.Data.ToArray()) } });
                        }
                        catch
                        {
                        }
                        break;

                    case 0x0D: // product ID
                    {
                        // Nothing is decoded unless someone subscribes to ProductIdDataChanged, so
                        // without a subscriber the final variant is not passed to the system-info
                        // callback either.
                        if (ProductIdDataChanged != null)
                        {
                            // Shorter replies are ignored, and bytes past offset 135 are not read.
                            if (message.Length >= 136)
                            {
                                var pid = new ProductIdData();

                                // Byte ranges: memory format 0 to 11, PCBA SAP 12 to 19, PCBA
                                // serial 20 to 35, PCBA variant 36 to 51, PCBA date 52 to 59,
                                // final SAP 60 to 67, final serial 68 to 83, final variant 84 to
                                // 99, final date 100 to 107, extended format 124 to 135. Trailing
                                // zeros are trimmed from each string.
                                pid.MemoryFormat = Encoding.ASCII.GetString(message.Data.GetRange(0, 12).ToArray()).TrimEnd(new[] { '\0' });
                                pid.PCBASAPNumber = Encoding.ASCII.GetString(message.Data.GetRange(12, 8).ToArray()).TrimEnd(new[] { '\0' });
                                pid.PCBASerialNumber = Encoding.ASCII.GetString(message.Data.GetRange(20, 16).ToArray()).TrimEnd(new[] { '\0' });
                                pid.PCBAVariant = Encoding.ASCII.GetString(message.Data.GetRange(36, 16).ToArray()).TrimEnd(new[] { '\0' });
                                pid.PCBADate = Encoding.ASCII.GetString(message.Data.GetRange(52, 8).ToArray()).TrimEnd(new[] { '\0' });
                                pid.FinalSAPNumber = Encoding.ASCII.GetString(message.Data.GetRange(60, 8).ToArray()).TrimEnd(new[] { '\0' });
                                pid.FinalSerialNumber = Encoding.ASCII.GetString(message.Data.GetRange(68, 16).ToArray()).TrimEnd(new[] { '\0' });
                                pid.FinalVariant = Encoding.ASCII.GetString(message.Data.GetRange(84, 16).ToArray()).TrimEnd(new[] { '\0' });
                                pid.FinalDate = Encoding.ASCII.GetString(message.Data.GetRange(100, 8).ToArray()).TrimEnd(new[] { '\0' });
                                // The 16-byte field at offset 108 goes to LittleArrayToPrimitive
                                // as UInt64 and is stored as its decimal text.
                                pid.SoftwareConfigIndex = ByteStuffing.LittleArrayToPrimitive(message.Data.GetRange(108, 16).ToArray(), typeof(UInt64)).ToString();
                                pid.ExtendedFieldAreaFormat = Encoding.ASCII.GetString(message.Data.GetRange(124, 12).ToArray()).TrimEnd(new[] { '\0' });
                                pid.IsPopulated = true;

                                if (ProductIdDataChanged != null)
                                    ProductIdDataChanged(pid);
                                if (SystemInfoUpdatedFunction != null)
                                    SystemInfoUpdatedFunction(new Dictionary<SystemInfoType, string>()
                                        { { SystemInfoType.ConfigurationFinalVariant, pid.FinalVariant } });
                            }
                        }
                        break;
                    }

                    case 0x0017: // config info
                        try
                        {
                            List<List<byte>> dataItems = new List<List<byte>>();
                            List<byte> currentItem = new List<byte>();
                            // Each zero byte closes an item, so consecutive zeros produce empty
                            // items. For example, A\0B\0C\0D\0E\0 yields five items and version
                            // "D.E", but without the final zero only four items exist and nothing
                            // is reported.
                            foreach (byte b in message.Data)
                            {
                                if (b != 0x00)
                                    currentItem.Add(b);
                                else
                                {
                                    dataItems.Add(new List<byte>(currentItem));
                                    currentItem = new List<byte>();
                                }
                            }
                            // The data must split into exactly five NUL-terminated items. Bytes
                            // after the last NUL are discarded. The items map in order to the
                            // configuration file's name, label and timestamp, and its version
                            // as major.minor.
                            if(dataItems.Count == 5)
                            {
                                var hwMajorVersion = Encoding.ASCII.GetString(dataItems[0].ToArray());
                                var hwMinorVersion = Encoding.ASCII.GetString(dataItems[1].ToArray());
                                var hwVariant = Encoding.ASCII.GetString(dataItems[2].ToArray());
                                var swMajorVersion = Encoding.ASCII.GetString(dataItems[3].ToArray());
                                var swMinorVersion = Encoding.ASCII.GetString(dataItems[4].ToArray());
                                if (SystemInfoUpdatedFunction != null)
                                    SystemInfoUpdatedFunction(new Dictionary<SystemInfoType, string>()
                                        { { SystemInfoType.ConfigurationFileName, hwMajorVersion },
                                            { SystemInfoType.ConfigurationFileLabel, hwMinorVersion },
                                            { SystemInfoType.ConfigurationFileTimestamp, hwVariant },
                                            { SystemInfoType.ConfigurationFileVersion, swMajorVersion + "." + swMinorVersion } });
                            }
                        }
                        catch
                        {
                        }
                        break;

                    case 0x000f: // Product ID data operation response
                        // Only single-byte replies are read. The byte is cast without a range
                        // check, and every value other than NonCachedReadComplete leads to no
                        // action.
                        if(message.Length == 1)
                        {
                            switch((ProductDataRequestResponse)message.Data[0])
                            {
                                case ProductDataRequestResponse.NonCachedReadComplete:
                                    // Sends a new ReadProductData request; its 0x0D reply comes
                                    // back through this same Handler later.
                                    GetProductIdData();
                                    break;
                                case ProductDataRequestResponse.WriteSucceesed:
                                default:
                                    break;
                            }
                        }
                        break;

                    case 0x001E: // Reported error state
                        // An empty reply raises the event with an empty list; a length that is not
                        // a multiple of 3 raises nothing.
                        if (message.Length == 0 && ActiveTargetErrorsChanged != null)
                        {
                            ActiveTargetErrorsChanged(new List<TargetErrorCode>());
                        }
                        else if (message.Length % 3 == 0 && ActiveTargetErrorsChanged != null)
                        {
                            List<TargetErrorCode> errorCodes = new List<TargetErrorCode>();
                            // Each 3-byte record is root, specific code and severity, so 6 bytes
                            // give two error codes from bytes 0 to 2 and 3 to 5. Root and severity
                            // are cast without checking the enum values.
                            for (int i = 0; i < message.Length; i += 3)
                            {
                                errorCodes.Add(new TargetErrorCode() { Root = (TargetErrorCode.ErrorRoot)message.Data[i], Specific = message.Data[i + 1], Severity = (TargetErrorCode.ErrorSeverity)message.Data[i + 2] });
                            }
                            ActiveTargetErrorsChanged(errorCodes);
                        }
                        break;

                    case 0x0031:
                        {
                            if (message.Length > 0)
                            {
                                var dict = new Dictionary<TargetCANBus, int>();

                                // Bytes are bus numbers counted from 1 in order. i advances for
                                // every byte, so a byte with no mapped bus is skipped without
                                // shifting later ones. Codes 1, 2 and 3 mean 250000, 500000 and
                                // 1000000; any other code is stored as 0. For example, data 02 01
                                // gives bus 1 at 500000 and bus 2 at 250000 when both map.
                                int i = 1;
                                foreach (byte b in message.Data)
                                {
                                    TargetCANBus bus;
                                    if(Utils.BusNumToTargetCANBus(i, out bus))
                                    {
                                        int bitRate = 0;
                                        switch (b)
                                        {
                                            case 1: bitRate = 250000; break;
                                            case 2: bitRate = 500000; break;
                                            case 3: bitRate = 1000000; break;
                                        }
                                        dict.Add(bus, bitRate);
                                    }
                                    i++;
                                }
                                CANBitRatesReceived?.Invoke(dict);
                            }
                        }
                        break;

                    case 0x0032:
                        try
                        {
                            if (message.Length == 8 && SystemInfoUpdatedFunction != null)
                            {
                                // BitConverter reads in the host's byte order; replies of any
                                // length other than 8 are ignored.
                                UInt64 v = BitConverter.ToUInt64(message.Data.ToArray(), 0);
                                SystemInfoUpdatedFunction(new Dictionary<SystemInfoType, string>()
                                        { { SystemInfoType.ElapsedTargetOperatingTime, v.ToString() } });
                            }
                        }
                        catch
                        {
                        }
                        break;

                    case 0x0033: // Module identification data
                        // Exactly 3627 bytes: bus 0, address 1, known 2, reprogram 3, flags 4,
                        // match index 5, raw field count 6, software ID text 7 to 1791, component
                        // ID text 1792 to 3576, J1939 NAME 3578 to 3585, title 3586 to 3626. Byte
                        // 3577 is not read.
                        if(message.Length == 3627)
                        {
                            ModuleIdentificationData moduleId = new ModuleIdentificationData();
                            // Bus bytes arrive zero-based, hence the +1. The conversion's result
                            // is not checked, so on failure BusId holds whatever
                            // BusNumToTargetCANBus writes to its out argument.
                            Utils.BusNumToTargetCANBus(message.Data[0] + 1, out moduleId.J1939Fields.BusId);
                            moduleId.J1939Fields.Address = message.Data[1];
                            // Values not defined in ModuleIdBoolType fall back to 0.
                            moduleId.IsModuleKnown = (ModuleIdentificationData.ModuleIdBoolType)(Enum.IsDefined(typeof(ModuleIdentificationData.ModuleIdBoolType), (int)message.Data[2]) ? message.Data[2] : 0);
                            moduleId.CanReprogram = (ModuleIdentificationData.ModuleIdBoolType)(Enum.IsDefined(typeof(ModuleIdentificationData.ModuleIdBoolType), (int)message.Data[3]) ? message.Data[3] : 0);
                            moduleId.Flags = message.Data[4];
                            moduleId.MatchIndex = message.Data[5];
                            moduleId.J1939Fields.SoftwareIdentificationNumRawFields = message.Data[6];
                            moduleId.J1939Fields.SoftwareIdentificationRaw = Encoding.ASCII.GetString(message.Data.GetRange(7, 1785).ToArray()).TrimEnd(new[] { '\0' });
                            moduleId.J1939Fields.ComponentIdentificationRaw = Encoding.ASCII.GetString(message.Data.GetRange(1792, 1785).ToArray()).TrimEnd(new[] { '\0' });
                            moduleId.J1939Fields.Name = new J1939Name(message.Data.GetRange(3578, 8), false);
                            moduleId.Title = Encoding.ASCII.GetString(message.Data.GetRange(3586, 41).ToArray()).TrimEnd(new[] { '\0' });

                            ModuleIdentificationDataReceived?.Invoke(moduleId);
                        }
                        break;

                    case 0x0038: // Module identification data complete
                        // The reply is not length-checked; the event carries no data.
                        ModuleIdentificationDataComplete?.Invoke();
                        break;

                    case 0x003d: // Module operation event
                        if (message.Length == 4)
                        {
                            TargetCANBus busIdentifier;
                            // The layout is address, zero-based bus, state, percentage. An
                            // unmapped bus drops the event, and an undefined state is reported as
                            // STATE_INVALID_STATE.
                            if (Utils.BusNumToTargetCANBus(message.Data[1] + 1, out busIdentifier))
                            {
                                ModuleOperationStateChanged?.Invoke(message.Data[0], busIdentifier, Enum.IsDefined(typeof(ModuleOperationState), (int)message.Data[2]) ? (ModuleOperationState)message.Data[2] : ModuleOperationState.STATE_INVALID_STATE, message.Data[3]);
                            }
                        }
                        break;

                    case 0x43: // Shared key exchange
                        sharedKeyExchangeHandler?.Invoke(message.Data);
                        break;

                    case 0x44: // Auth Token Plaintext
                        secureAuthTokenPlainHandler?.Invoke(message.Data);
                        break;

                    case 0x45: // Auth Token Signed
                        secureAuthTokenSignedHandler?.Invoke(message.Data);
                        break;

                    case 0x47: // Pending service (programming) operations
                        // Pairs are address then zero-based bus, the reverse of the 0x4A layout.
                        // An odd length drops the whole reply, an unmapped bus drops only its
                        // pair, and an empty reply raises the event with an empty list.
                        if(message.Length %2 == 0)
                        {
                            var pendingOperations = new List<PendingModuleProgrammingOperation>();
                            for (int i = 0; i < message.Length; i += 2)
                            {
                                TargetCANBus bus;
                                if (Utils.BusNumToTargetCANBus(message.Data[i + 1] + 1, out bus))
                                {
                                    pendingOperations.Add(new PendingModuleProgrammingOperation()
                                    {
                                        Address = message.Data[i],
                                        Bus = bus
                                    });
                                }
                            }

                            PendingModuleProgrammingOperationsReceived?.Invoke(pendingOperations);
                        }
                        break;

                    case 0x003F: // User effective permission table
                    {
                        var permissionsTable = new EffectivePermissionTable();
                        // The whole data goes to Deserialise with no length check.
                        permissionsTable.Deserialise(message.Data);
                        UserEffectivePermissionTableChanged?.Invoke(permissionsTable);
                        break;
                    }

                    case 0x0040: // Logged in user
                        // User ID as a little-endian int at 0 to 3, username at 4 to 53, display
                        // name at 55 to 104, permission table from 106 on; bytes 54 and 105 are
                        // not read. Shorter replies are ignored.
                        if (message.Length >= 106)
                        {
                            int userId = (int)ByteStuffing.LittleArrayToPrimitive(message.Data.GetRange(0, 4).ToArray(), typeof(int));
                            string username = StringExtensions.PrintableASCIIString(Encoding.ASCII.GetString(message.Data.GetRange(4, USER_USERNAME_MAX_LEN).ToArray()), true);
                            string displayName = StringExtensions.PrintableASCIIString(Encoding.ASCII.GetString(message.Data.GetRange(55, 50).ToArray()), true);
                            var permissions = new EffectivePermissionTable();
                            if (message.Length > 106)
                                permissions.Deserialise(message.Data.GetRange(106, message.Data.Count - 106));
                            UserLoginStateChanged?.Invoke(userId, username, displayName, permissions);
                        }
                        break;

                    case 0x004A: // Missing system modules
                        // Pairs are zero-based bus then address; an odd length drops the whole
                        // reply, an unmapped bus drops only its pair, and an empty reply gives an
                        // empty list.
                        if (message.Length % 2 == 0)
                        {
                            var missingModules = new List<MissingSystemModule>();
                            for (int i = 0; i < message.Length; i += 2)
                            {
                                TargetCANBus bus;
                                if (Utils.BusNumToTargetCANBus(message.Data[i] + 1, out bus))
                                {
                                    missingModules.Add(new MissingSystemModule()
                                    {
                                        Address = message.Data[i + 1],
                                        Bus = bus
                                    });
                                }
                            }

                            MissingSystemModuleDataReceived?.Invoke(missingModules);
                        }
                        break;

                    case 0x004C: // Product licence state
                        if (message.Length == 37)
                        {
                            ProductLicenceState st = ProductLicenceState.AbsentOrInvalid;
                            // State bytes 0 to 3 are cast directly; 4 and above become
                            // AbsentOrInvalid.
                            if (message.Data[0] < 4)
                                st = (ProductLicenceState)message.Data[0];
                            // The licence UID is the remaining 36 bytes (GUID text) as raw
                            // ASCII, with no trimming.
                            string uid = Encoding.ASCII.GetString(message.Data.GetRange(1, 36).ToArray());
                            ProductLicenceStateReceived?.Invoke(st, uid);
                        }
                        break;

                    case 0x004D: // ProductLicenceInstallationResult
                        if (message.Length == 1)
                        {
                            // Any value other than 1 counts as rejected.
                            bool accepted = message.Data[0] == 1;
                            ProductLicenceInstallationResultReceived?.Invoke(accepted);
                        }
                        break;

                    case 0x4F: // Feature States
                        // Records are 5 bytes: a little-endian int feature ID, then an enabled
                        // byte that counts as enabled only when it equals 1. For example, 10 bytes
                        // give up to two items. IDs not defined in FeatureType are skipped, and a
                        // length that is not a multiple of 5 raises nothing.
                        if (message.Length % 5 == 0)
                        {
                            var summary = new VariantFeature.SummaryData() { Items = new List<VariantFeature.SummaryData.SummaryItem>() };
                            for (int i = 0; i < message.Length; i += 5)
                            {
                                var featureInt = (int)ByteStuffing.LittleArrayToPrimitive(message.Data.GetRange(i, 4), typeof(int));
                                if (Enum.IsDefined(typeof(VariantFeature.FeatureType), featureInt))
                                {
                                    summary.Items.Add(new VariantFeature.SummaryData.SummaryItem
                                    {
                                        Feature = (VariantFeature.FeatureType)featureInt,
                                        Enabled = message.Data[i + 4] == 1
                                    });
                                }
                            }
                            FeatureStateSummaryChanged?.Invoke(summary);
                        }
                        break;

                    // Commands with no case here are ignored.
                    default:
                        break;
                }
            }
        }


        #endregion Response Messages
    }
}
