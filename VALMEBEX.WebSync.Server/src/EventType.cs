/*
 * Flag values for hook points before and after each operation, which can be combined bitwise.
 */
namespace VALMEBEX.WebSync.Server {

    using System;

    [Flags]
    public enum EventType {
        BeforeConnect = 1,
        BeforeDisconnect = 2,
        BeforeBind = 4,
        BeforeUnbind = 8,
        BeforeSubscribe = 16,
        BeforeUnsubscribe = 32,
        BeforePublish = 64,
        BeforeNotify = 128,
        BeforeService = 256,
        BeforeStream = 524288,
        AfterConnect = 512,
        AfterDisconnect = 1024,
        AfterBind = 2048,
        AfterUnbind = 4096,
        AfterSubscribe = 8192,
        AfterUnsubscribe = 16384,
        AfterPublish = 32768,
        AfterNotify = 65536,
        AfterService = 131072,
        AfterStream = 262144,
        /// <summary>
        /// The nine Before values up to BeforeService sum to 511; adding BeforeStream (524288)
        /// gives 524799.
        /// </summary>
        AllBefore = 524799,
        /// <summary>
        /// The ten After values, 512 through 262144, sum to 523776.
        /// </summary>
        AllAfter = 523776
    }

}
