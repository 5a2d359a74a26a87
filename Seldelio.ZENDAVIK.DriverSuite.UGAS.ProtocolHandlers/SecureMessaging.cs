/*
 * Establishes an encrypted session with a connected device and then carries messages through it in
 * both directions. Init starts one background loop that requests the peer's public key, derives a
 * shared key by elliptic-curve Diffie-Hellman, and checks an RSA signature over a token before
 * signing that token itself. InstallPeerPublicKey, InstallPeerAuthTokenPlain and
 * InstallPeerAuthTokenSigned hand data from the protocol thread to that loop by storing bytes and
 * setting ManualResetEvents. Once established, the loop parks on connectionControlSemaphore until
 * Cleanup or a hardware state change releases it to start a new handshake. HandleIncoming and
 * SendSecureMessage share secretKey under secretKeyLock and act only while sessionEstablished is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using System.Security.Cryptography;
using System.IO;

namespace Seldelio.ZENDAVIK.DriverSuite.UGAS.ProtocolHandlers
{
    public class SecureMessaging
    {
        /// <summary>
        /// Fixed 8-byte prefix of a CNG EccPublicBlob; the two key converters add or strip it
        /// around the 64 raw coordinate bytes, so a blob here is 8 + 64 = 72 bytes.
        /// </summary>
        private static readonly byte[] ECCPublicBlobHeader = { 0x45, 0x43, 0x4B, 0x31, 0x20, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Cleanup only writes the reason to the debug log, so every value takes the same path.
        /// </summary>
        private enum CleanupReason
        {
            CloseSession = 0,
            Shutdown = 1,
            StartSession = 2,
            HardwareDisconnect = 3,

        }

        /// <summary>
        /// Service ignores the int returned by RequestSharedKeyDelegate.
        /// </summary>
        public delegate int RequestSharedKeyDelegate();
        public delegate void ExchangeSharedKeyDelegate(byte[] data);
        public delegate void DecryptedMessageHandlerDelegate(CLDMessage m);
        public delegate void ExchangeSignedAuthTokenDelegate(byte[] data);
        public delegate bool IsHardwareConnectedDelegate();

        /// <summary>
        /// This event can be used to regulate communication between the UGAS services and the CVI device
        /// </summary>
        public event Support.Delegates.SecureSessionStateChangedDelegate SecureSessionStateChanged;

        // Timings
        private const int MaxPeerPublicKeyExchangeWaitTime = 8000;
        private const int MaxPeerAuthTokenExchangeWaitTime = 8000;
        private const int ServiceThreadIdlePeriod = 1000;

        // Constant values
        private const byte UncompressedKeyTypePrefix = 0x04;

        private const int PreSessionStartWaitTime = 2000;

        /// <summary>
        /// Sizes in bytes: each container payload starts with a 16-byte IV, and its ciphertext must
        /// be a whole number of 16-byte blocks.
        /// </summary>
        private const int EncryptedContainerBlockSize = 16;
        private const int EncryptedContainerIVSize = 16;

        private const int PeerKeyRequestInterval = 1000;
        private const int ManagerThreadIdleInterval = 500;

        private const int SessionStartTimeout = 1000;
        private const int KeyEstablishWaitTime = 2500;
        private const int InitialSessionWaitTime = 500;

        /// <summary>
        /// These commands are embedded in the IoT core application.  Changing values or inclusion
        /// of new commands requires synchronisation with the IoT app.
        /// </summary>
        public enum ProtocolCommands
        {
            /// <summary>
            /// SendSecureMessage nests this container as a child of an outer message with command
            /// 0x0015, and ProcessEncryptedContainer skips decrypted components carrying 0x0015.
            /// </summary>
            EncryptedContainer = 0x0001
        }

        /// <summary>
        /// CloseSession only logs this reason.
        /// </summary>
        public enum CloseSessionReason
        {
            NetworkHostDisconnect = 0,
            ModeSwitchToNetwork = 1,
            USBConnectionClosed = 2
        }

        /// <summary>
        /// The constructor creates one event per value, so a new value gets its own event without
        /// further changes.
        /// </summary>
        enum SemaphoreType
        {
            WaitForPeerKey = 0,
            WaitForPeerAuthToken = 1,
            WaitForPeerSignedAuthToken = 2
        }

        /// <summary>
        /// Stops Init from starting a second service loop.
        /// </summary>
        bool initialised;       // pseudo singleton
        /// <summary>
        /// Checked at the top of each service loop pass; once set, the loop ends after its current
        /// pass.
        /// </summary>
        bool shutdown;
        System.Threading.CancellationTokenSource shutdownCancellationSource;  // is only ever reset in the constructor

        /// <summary>
        /// No thread runs until Init; IsHardwareConnected is already called here, so that delegate
        /// must work at construction time.
        /// </summary>
        public SecureMessaging(UGASCommon.SendMessageToDeviceDelegate sendMessage, ExchangeSharedKeyDelegate exchangeSharedKey, RequestSharedKeyDelegate requestSharedKey, DecryptedMessageHandlerDelegate decryptedMessageHandler, ExchangeSignedAuthTokenDelegate exchangeSignedAuthToken, IsHardwareConnectedDelegate isHardwareConnected)
        {
            this.SendMessage = sendMessage;
            this.ExchangeSharedKey = exchangeSharedKey;
            this.RequestSharedKeyProvider = requestSharedKey;
            this.DecryptedMessageHandler = decryptedMessageHandler;
            this.ExchangeSignedAuthToken = exchangeSignedAuthToken;
            this.IsHardwareConnected = isHardwareConnected;

            // Starting at 1 makes the first handshake waits equal to their base time, and the flag
            // adds the initial launch delay to the first attempt.
            this.firstSessionAfterHardwareConnect = true;
            this.connectionAttemptCounter = 1;

            this.initialised = false;
            this.shutdown = false;
            this.shutdownCancellationSource = new System.Threading.CancellationTokenSource();
            this.connectionControlSemaphore = new System.Threading.ManualResetEvent(false);
            this.keyEstablishedSemaphore = new System.Threading.ManualResetEvent(false);

            this.cldProcessor = new CLDProcessor();
            this.semaphores = new Dictionary<SemaphoreType, System.Threading.ManualResetEvent>();

            foreach (SemaphoreType value in Enum.GetValues(typeof(SemaphoreType)))
            {
                this.semaphores.Add(value, new System.Threading.ManualResetEvent(false));
            }

            // Gives HardwareConnectionStateChanged a starting value to compare against.
            this.hardwareConnected = this.IsHardwareConnected();
        }

        /// <summary>
        /// Written by the service thread and by Cleanup and read from other threads without a lock.
        /// </summary>
        bool sessionEstablished = false;
        IsHardwareConnectedDelegate IsHardwareConnected;

        public bool IsSessionEstablished()
        {
            return sessionEstablished;
        }

        ManualResetEvent connectionControlSemaphore;
        bool hardwareConnected;
        /// <summary>
        /// A change of state sets connectionControlSemaphore, so a service thread parked on an
        /// established session wakes and starts over. Example: the field is true and
        /// connected=false arrives, so the event is set, Cleanup runs and the next session gets the
        /// launch delay again. A repeated connected=true does nothing, because the service loop
        /// updates the field, not this method.
        /// </summary>
        public void HardwareConnectionStateChanged(bool connected, object notUsed)
        {
            if (hardwareConnected != connected)
            {
                connectionControlSemaphore.Set();
            }
            if (!connected)
            {
                Cleanup(CleanupReason.HardwareDisconnect);
                this.firstSessionAfterHardwareConnect = true;
            }
        }

        private void DebugWriteLine(string msg)
        {
        }

        private void DebugWrite(string msg)
        {
        }

        ManualResetEvent keyEstablishedSemaphore;

        private bool firstSessionAfterHardwareConnect;

        private int connectionAttemptCounter;

        /// <summary>
        /// The wait grows linearly with failed attempts and is capped at ten times the base.
        /// Example: base 1000 and counter 3 give 3000 ms, while counter 15 gives 15000, which is
        /// capped to 10000 ms.
        /// </summary>
        private int CalculateWaitTime(int baseTime)
        {
            int calculatedTime = baseTime * connectionAttemptCounter;

            int maxTime = baseTime * 10;
            return Math.Min(calculatedTime, maxTime);
        }

        /// <summary>
        /// 32-byte SHA-256 output of the key agreement, used as the AES key; reads and writes of it
        /// for crypto happen under secretKeyLock.
        /// </summary>
        byte[] secretKey;
        object secretKeyLock = new object();

        /// <summary>
        /// receivedPeerKey holds the raw 65 bytes from the peer; peerKey is set only when
        /// UncompressedKeyToECCPublicKeyBlob accepts them.
        /// </summary>
        ECDiffieHellmanPublicKey peerKey;
        byte[] receivedPeerKey;
        /// <summary>
        /// Declared as the base class so that this type loads where the CNG implementation is
        /// missing (Mono); the session then cannot start there.
        /// </summary>
        ECDiffieHellman ecdh;
        /// <summary>
        /// Written on the protocol thread and read by the service thread only after the matching
        /// event is set.
        /// </summary>
        byte[] receivedPeerAuthTokenPlain;
        byte[] receivedPeerAuthTokenSigned;

        ExchangeSharedKeyDelegate ExchangeSharedKey;
        RequestSharedKeyDelegate RequestSharedKeyProvider;
        DecryptedMessageHandlerDelegate DecryptedMessageHandler;
        UGASCommon.SendMessageToDeviceDelegate SendMessage;
        ExchangeSignedAuthTokenDelegate ExchangeSignedAuthToken;

        /// <summary>
        /// One event per handshake message, all reset by Cleanup.
        /// </summary>
        Dictionary<SemaphoreType, System.Threading.ManualResetEvent> semaphores;

        /// <summary>
        /// Splits both raw incoming bytes and decrypted plaintext into CLDMessage components.
        /// </summary>
        CLDProcessor cldProcessor;

        /// <summary>
        /// There is no harm in leaving it running
        /// On Shutdown only, there needs to be a thread to do this
        /// 
        /// Monitor connection state of the host with respect to the device.
        /// 
        /// </summary>
        private void Service()
        {
            // The cancellation token only stops the task from starting if it is already cancelled;
            // once running, the loop exits through the shutdown flag.
            Task.Factory.StartNew(new Action
            (() =>
            {
                while (!this.shutdown)
                {
                    // Each pass with hardware present makes one full handshake attempt.
                    if (this.IsHardwareConnected())
                    {
                        this.hardwareConnected = true;
                        // Resets the session flag and every handshake event before the new
                        // attempt, so data from an earlier attempt cannot satisfy this attempt's
                        // waits. The peer must respond after the request below. This also raises
                        // SecureSessionStateChanged(false) on every attempt.
                        Cleanup(CleanupReason.StartSession);
                        System.Threading.Thread.Sleep(100);

                        // A fresh P-256 key pair each attempt gives each session a different
                        // secret. With the Hash function and SHA-256, DeriveKeyMaterial returns
                        // the 32-byte hash of the shared secret.
                        var cng = new System.Security.Cryptography.ECDiffieHellmanCng(256);
                        cng.KeyDerivationFunction = System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction.Hash;
                        cng.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                        this.ecdh = cng;

                        if (firstSessionAfterHardwareConnect)
                        {
                            // Wait for 500ms before attempting to open session to give the app time to launch and register for messages.
                            System.Threading.Thread.Sleep(InitialSessionWaitTime);
                            firstSessionAfterHardwareConnect = false;
                        }

                        // The peer's reply reaches InstallPeerPublicKey, which sets
                        // WaitForPeerKey.
                        this.RequestSharedKeyProvider();

                        // Example: the fourth attempt waits 4000 ms, and from the tenth on the
                        // wait stays at 10000 ms.
                        if (this.semaphores[SemaphoreType.WaitForPeerKey].WaitOne(CalculateWaitTime(1000)))
                        {
                            // A malformed peer key ends this attempt before the local key is sent.
                            if (this.UncompressedKeyToECCPublicKeyBlob(this.receivedPeerKey))
                            {
                                // The local public key goes out in the same 65-byte uncompressed
                                // form the peer used.
                                this.ExchangeSharedKey(ECCPublicKeyBlobToUncompressed(ecdh.PublicKey));

                                try
                                {
                                    lock (this.secretKeyLock)
                                    {
                                        // Taking the lock keeps the key from changing while an
                                        // encrypt or decrypt holding the same lock is in progress.
                                        this.secretKey = this.ecdh.DeriveKeyMaterial(this.peerKey);
                                    }

                                    // Releases ProcessEncryptedContainer calls that are waiting
                                    // for a key; they still reject data until sessionEstablished
                                    // is set below.
                                    this.keyEstablishedSemaphore.Set();

                                    // Both waits use the same scaled timeout, and
                                    // ManualResetEvents stay set, so the two tokens may arrive in
                                    // either order.
                                    if (this.semaphores[SemaphoreType.WaitForPeerAuthToken].WaitOne(CalculateWaitTime(1000)))
                                    {
                                        if (this.semaphores[SemaphoreType.WaitForPeerSignedAuthToken].WaitOne(CalculateWaitTime(1000)))
                                        {
                                            bool validated = false;

                                            // The verifier holds only a public key; VerifyData
                                            // hashes the plain token with SHA-256 and checks the
                                            // PKCS#1 v1.5 signature against it.
                                            using (RSACryptoServiceProvider verifier = GetAuthenticationVerifier())
                                            {
                                                validated = verifier.VerifyData(this.receivedPeerAuthTokenPlain, "SHA256", this.receivedPeerAuthTokenSigned);
                                                this.DebugWriteLine("secmsg: verified peer auth token: " + (validated ? "validated" : "NOT validated"));
                                            }

                                            if (validated)
                                            {
                                                // sign and exchange
                                                using (RSACryptoServiceProvider signer = GetAuthenticationSigner())
                                                {
                                                    // Signs the same plain token the peer signed, this
                                                    // time with the local private key, and sends the
                                                    // result back.
                                                    ExchangeSignedAuthToken(signer.SignData(this.receivedPeerAuthTokenPlain, "SHA256"));
                                                }

                                                System.Threading.Thread.Sleep(250);

                                                this.sessionEstablished = true;
                                                this.DebugWriteLine("secmsg: ready for communication");

                                                SecureSessionStateChanged?.Invoke(true);

                                                // Reset clears the Set from the Cleanup at the start
                                                // of this pass; the thread then sleeps until Cleanup
                                                // or a hardware change sets the event, and the loop
                                                // begins a new handshake.
                                                if (!this.shutdown)
                                                {
                                                    connectionControlSemaphore.Reset();
                                                    connectionControlSemaphore.WaitOne();
                                                }
                                            }
                                            else
                                            {
                                                this.DebugWriteLine("secmsg: failed to validate peer auth token (1)");
                                            }
                                        }
                                        else
                                        {
                                            this.DebugWriteLine("secmsg: the peer signed auth token did not arrive in a timely fashion");
                                        }
                                    }
                                    else
                                    {
                                        this.DebugWriteLine("secmsg: the peer auth token did not arrive in a timely fashion");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Covers exceptions from key derivation, verification and
                                    // signing; the attempt ends and the counter rises.
                                    this.DebugWriteLine("secmsg: failed to determine shared secret: " + ex.Message);
                                }
                            }
                            else
                            {
                                this.DebugWriteLine("secmsg: the peer public key was corrupted");
                            }
                        }
                        else
                        {
                            this.DebugWriteLine("secmsg: the peer public key did not arrive in a timely fashion");
                        }

                        // Runs after every attempt, including one that ended when a parked session
                        // was released, so a reconnect after a closed session uses longer waits.
                        this.connectionAttemptCounter++;
                    }
                    else
                    {
                        // With no hardware, the backoff and launch delay are reset and the device
                        // is polled every 250 ms.
                        this.hardwareConnected = false;
                        this.firstSessionAfterHardwareConnect = true;
                        this.connectionAttemptCounter = 1;

                        System.Threading.Thread.Sleep(250);
                    }
                }
            }
            ), this.shutdownCancellationSource.Token);
        }

        /// <summary>
        /// Cleanup sets connectionControlSemaphore, so a loop parked on an established session
        /// wakes and sees the flag. A loop waiting on a handshake event runs until that wait times
        /// out.
        /// </summary>
        public void Shutdown()
        {
            shutdown = true;
            shutdownCancellationSource.Cancel();
            Cleanup(CleanupReason.Shutdown);
        }

        /// <summary>
        /// If hardware is still connected, the released service loop starts a new handshake
        /// straight away.
        /// </summary>
        public void CloseSession(CloseSessionReason reason)
        {
            this.DebugWriteLine($"secmsg: closing session (reason: {reason.ToString()})...");
            Cleanup(CleanupReason.CloseSession);
        }

        /// <summary>
        /// secretKey is left in place; resetting the events does not wake a handshake wait already
        /// in progress, which runs until data arrives or its timeout ends.
        /// </summary>
        private void Cleanup(CleanupReason reason)
        {
            this.DebugWriteLine($"secmsg: cleaning up (reason: {reason.ToString()})...");

            this.sessionEstablished = false;

            this.connectionControlSemaphore.Set();
            this.keyEstablishedSemaphore.Reset();

            foreach (KeyValuePair<SemaphoreType, System.Threading.ManualResetEvent> kvp in semaphores)
            {
                kvp.Value.Reset();
            }

            SecureSessionStateChanged?.Invoke(false);
        }

        /// <summary>
        /// Turns a 72-byte EccPublicBlob into 65 bytes: 0x04 followed by the 64 coordinate bytes
        /// after the 8-byte header. Any exception yields an empty array, which is then sent as it
        /// is.
        /// </summary>
        private byte[] ECCPublicKeyBlobToUncompressed(ECDiffieHellmanPublicKey key)
        {
            try
            {
                byte[] temp = new byte[65];

                temp[0] = UncompressedKeyTypePrefix;
                Array.Copy(key.ToByteArray(), ECCPublicBlobHeader.Length, temp, 1, 64);

                return temp;
            }
            catch
            {
                //do nothing
            }

            return new byte[0];
        }

        /// <summary>
        /// Accepts only 65 bytes starting with 0x04 and rebuilds the 72-byte blob by putting the
        /// header in front of the 64 coordinate bytes. It stores the imported key in peerKey as a
        /// side effect. It returns false for null, a wrong length, a wrong prefix, or an import
        /// that throws.
        /// </summary>
        private bool UncompressedKeyToECCPublicKeyBlob(byte[] data)
        {
            if ((data != null) && (data.Length == 65) && (data[0] == UncompressedKeyTypePrefix))
            {
                try
                {
                    byte[] temp = new byte[data.Length - 1 + ECCPublicBlobHeader.Length];

                    Array.Copy(ECCPublicBlobHeader, temp, ECCPublicBlobHeader.Length);
                    Array.Copy(data, 1, temp, ECCPublicBlobHeader.Length, data.Length - 1);

                    this.peerKey = ECDiffieHellmanCngPublicKey.FromByteArray(temp, CngKeyBlobFormat.EccPublicBlob);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new public-key-only provider on each call; the caller disposes it.
        /// </summary>
        static RSACryptoServiceProvider GetAuthenticationVerifier()
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.FromXmlString("<RSAKeyValue><Modulus>tVbC17V8xbrVwMBbz79BNnOYt2RuDgpH3fqPzNDV8IO2Ur6DTANowa9AyRHnRtEYKTqNsNJlh2Xb/ntPrRL5hyWxrD1xOzUk4L9n5Z/5yCzvX6Z8Fb2SDHmAoq/jJVo1zcNktp/Pu6DzHEWlDS4shPxFhJ5B83gHGhymQ/QMdV/uEszuEZTcqA/K8XF/wJ3kvKyJGI9DaYmmuH4Jhtexy06riJFfm8yX8LvjYFValjFG8ueM90xiTFhceKc34q5zxYBa6MIobfE7XpPpzttJdTPxZNXNjoX2omWpIYGCz7jhEw7KMIT0bbeCvXaJGLJ3mScP09bxQKQr5vths6UH0Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            return csp;
        }

        /// <summary>
        /// The XML carries private parameters, so this provider can sign; the caller disposes it.
        /// </summary>
        static RSACryptoServiceProvider GetAuthenticationSigner()
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.FromXmlString("<RSAKeyValue><Modulus>SIGNER_MODULUS_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent><P>SIGNER_P_PLACEHOLDER</P><Q>SIGNER_Q_PLACEHOLDER</Q><DP>SIGNER_DP_PLACEHOLDER</DP><DQ>SIGNER_DQ_PLACEHOLDER</DQ><InverseQ>SIGNER_INVERSEQ_PLACEHOLDER</InverseQ><D>SIGNER_D_PLACEHOLDER</D></RSAKeyValue>");
            return csp;
        }

        /// <summary>
        /// The first call starts the service loop; later calls do nothing.
        /// </summary>
        public void Init()
        {
            if (this.initialised == false)
            {
                this.initialised = true;
                this.sessionEstablished = false;
                Service();
            }
        }

        /// <summary>
        /// No length check happens here; UncompressedKeyToECCPublicKeyBlob validates the bytes on
        /// the service thread. A second arrival before they are read replaces the first.
        /// </summary>
        public void InstallPeerPublicKey(List<byte> data)
        {
            this.DebugWriteLine($"secmsg: received peer public key ({data.Count} bytes)");

            // installing peer public key
            this.receivedPeerKey = data.ToArray();

            semaphores[SemaphoreType.WaitForPeerKey].Set();
        }

        public void InstallPeerAuthTokenPlain(List<byte> data)
        {
            this.DebugWriteLine($"secmsg: received peer auth token plain ({data.Count} bytes)");
            this.receivedPeerAuthTokenPlain = data.ToArray();

            // Handles sending of the signed peer auth token but is processed in the service thread
            // Need to use re-set event so that the authtokenplain may be passed from the protocols thread to the service thread
            semaphores[SemaphoreType.WaitForPeerAuthToken].Set();
        }

        /// <summary>
        /// The signature is only checked once both token events are set.
        /// </summary>
        public void InstallPeerAuthTokenSigned(List<byte> data)
        {
            this.DebugWriteLine($"secmsg: received peer auth token signed ({data.Count} bytes)");
            this.receivedPeerAuthTokenSigned = data.ToArray();
            semaphores[SemaphoreType.WaitForPeerSignedAuthToken].Set();
        }

        /// <summary>
        /// With no key yet, waits up to 2500 ms for keyEstablishedSemaphore. It then requires a
        /// 16-byte IV, ciphertext in whole 16-byte blocks, an established session and a key.
        /// Example: 48 bytes of data pass, 50 do not. Decryption failures such as bad padding are
        /// caught and reported rather than thrown.
        /// </summary>
        private void ProcessEncryptedContainer(byte[] iv, byte[] data)
        {
            if (this.secretKey == null)
            {
                this.keyEstablishedSemaphore.WaitOne(KeyEstablishWaitTime);
            }

            if ((iv.Length == EncryptedContainerIVSize) && ((data.Length % EncryptedContainerBlockSize) == 0) && this.sessionEstablished && (this.secretKey != null))
            {
                lock (secretKeyLock)
                {
                    try
                    {
                        using (RijndaelManaged rm = new RijndaelManaged())
                        {
                            // A 256-bit size matches the 32-byte derived key.
                            rm.KeySize = 256;
                            rm.Key = this.secretKey;
                            rm.IV = iv;
                            rm.Mode = CipherMode.CBC;
                            rm.Padding = PaddingMode.PKCS7;

                            using (var ct = rm.CreateDecryptor())
                            {
                                using (MemoryStream ms = new MemoryStream(data))
                                {
                                    using (CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Read))
                                    {
                                        byte[] buffer = new byte[1024];

                                        using (MemoryStream decrypted = new MemoryStream())
                                        {
                                            // Reads in 1024-byte chunks until Read returns 0;
                                            // CryptoStream strips the PKCS7 padding, so the
                                            // plaintext is 1 to 16 bytes shorter than the
                                            // ciphertext.
                                            int readLength = cs.Read(buffer, 0, buffer.Length);
                                            while (readLength > 0)
                                            {
                                                decrypted.Write(buffer, 0, readLength);
                                                readLength = cs.Read(buffer, 0, buffer.Length);
                                            }

                                            cs.Flush();
                                            decrypted.Seek(0, SeekOrigin.Begin);

                                            foreach (CLDMessage component in this.cldProcessor.CLDGetComponents(decrypted.ToArray().ToList<byte>(), false, false, true))
                                            {
                                                switch (component.Command)
                                                {
                                                    case 0x0015:
                                                        // ignore recursive secure message containers
                                                        break;

                                                    default:
                                                        // Each decrypted component goes to the handler
                                                        // separately, on the calling thread and while
                                                        // secretKeyLock is still held.
                                                        this.DecryptedMessageHandler?.Invoke(component);
                                                        break;
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.DebugWriteLine("secmsg: failed to process encrypted container: " + e.Message);
                        this.PrintOperationFailureDetail(iv, data);
                    }
                }
            }
            else
            {
                // Logs the IV length, the data length and whether a key exists; the session flag
                // is not part of the message.
                this.DebugWriteLine($"secmsg: one or more components for secure message processing were missing: {iv.Length}, {data.Length}, {(this.secretKey == null ? "no secret key" : "secret key installed")}");
            }
        }

        /// <summary>
        /// Dumps the IV and data as hex but reports only whether a key is installed. Each part has
        /// its own try, so one failing part does not stop the others.
        /// </summary>
        private void PrintOperationFailureDetail(byte[] iv, byte[] data)
        {
            this.DebugWriteLine("--- Operation Failure Report ---");

            try
            {
                this.DebugWrite($"IV is: ");

                foreach (byte b in iv)
                {
                    this.DebugWrite($"{b.ToString("x2")} ");
                }

                this.DebugWriteLine(string.Empty);
            }
            catch
            {
                //do nothing
            }

            try
            {
                this.DebugWrite($"Data is {data.Length} bytes: ");

                foreach (byte b in data)
                {
                    this.DebugWrite($"{b.ToString("x2")} ");
                }

                this.DebugWriteLine(string.Empty);
            }
            catch
            {
                //do nothing
            }

            try
            {
                this.DebugWrite($"Key is: ");
                this.DebugWrite(this.secretKey == null ? "not installed" : "installed");
                this.DebugWriteLine(string.Empty);
            }
            catch
            {
                //do nothing
            }

            this.DebugWriteLine("\n--------------------------------");
        }

        /// <summary>
        /// Only EncryptedContainer components are handled; the rest are dropped. The Length check
        /// against 16 leaves at least one byte after the IV. Example: a component with 48 data
        /// bytes splits into a 16-byte IV and 32 bytes of ciphertext.
        /// </summary>
        public void HandleIncoming(List<byte> rawData)
        {
            foreach (CLDMessage m in this.cldProcessor.CLDGetComponents(rawData, false, false, true))
            {
                switch (m.Command)
                {
                    case (ushort)ProtocolCommands.EncryptedContainer:
                        if (m.Length > (EncryptedContainerIVSize))
                        {
                            byte[] iv = m.Data.GetRange(0, EncryptedContainerIVSize).ToArray();
                            byte[] data = m.Data.GetRange(EncryptedContainerIVSize, m.Data.Count - EncryptedContainerIVSize).ToArray();

                            this.DebugWrite($"secmsg: incoming container has iv: ");

                            foreach (byte b in iv)
                            {
                                this.DebugWrite($"{b.ToString("x2")} ");
                            }

                            this.DebugWriteLine(string.Empty);
                            this.DebugWriteLine($"secmsg: incoming container has {data.Length} bytes of data.");

                            ProcessEncryptedContainer(iv, data);
                        }
                        break;

                    default:
                        break;
                }

            }
        }

        // The caller should check for sessionEstablished() before calling this.
        public int SendSecureMessage(CLDMessage m)
        {
            // Encrypts the serialised message with AES-CBC under a fresh random IV, packs IV
            // followed by ciphertext into an EncryptedContainer, and sends it inside a 0x0015
            // message. Example: 20 serialised bytes pad to 32 bytes of ciphertext, giving a
            // 48-byte container. It returns -1 when no session or key exists.
            if (this.sessionEstablished && (this.secretKey != null))
            {
                lock (this.secretKeyLock)
                {
                    byte[] rawData = m.Serialise(false).ToArray();

                    using (RijndaelManaged rm = new RijndaelManaged())
                    {
                        // KeySize is not set; assigning the 32-byte key selects a 256-bit key.
                        rm.Key = this.secretKey;
                        rm.Mode = CipherMode.CBC;
                        rm.Padding = PaddingMode.PKCS7;
                        // A new IV per message means equal plaintexts give different ciphertexts.
                        rm.GenerateIV();

                        using (ICryptoTransform ct = rm.CreateEncryptor(rm.Key, rm.IV))
                        {
                            using (MemoryStream encrypted = new MemoryStream())
                            {
                                using (CryptoStream cs = new CryptoStream(encrypted, ct, CryptoStreamMode.Write))
                                {
                                    cs.Write(rawData.ToArray(), 0, rawData.Length);
                                    // FlushFinalBlock writes the padded last block, which must
                                    // happen before encrypted.Length is read.
                                    cs.FlushFinalBlock();

                                    byte[] container = new byte[encrypted.Length + 16];

                                    Array.Copy(rm.IV, container, 16);
                                    Array.Copy(encrypted.ToArray(), 0, container, 16, encrypted.Length);

                                    CLDMessage encryptedContainer = new CLDMessage
                                    {
                                        Command = (ushort)ProtocolCommands.EncryptedContainer,
                                        Data = container.ToList(),
                                        Length = (ushort)container.Length
                                    };

                                    CLDMessage send = new CLDMessage();
                                    send.Command = 0x0015;
                                    send.AddChild(encryptedContainer);

                                    // The outer message carries the container only as its child,
                                    // matching the nesting the peer is sent.
                                    var retVal = SendMessage?.Invoke(send, false);

                                    return (int)retVal;
                                }
                            }
                        }
                    }
                }
            }

            return -1;
        }
    }
}
