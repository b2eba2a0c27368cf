/*
 * Enumerations shared by the OWLIFT wrapper: status codes that functions return, pixel decode
 * formats, frame-rate and window-correction choices, device config flags, and codes written by
 * firmware, host and sensor error checks.
 */
using System;

namespace OWLIFT
{
    // 関数の返り値として用いるステータスコード
    public enum OwStatus
    {
        OK = 0,                   // 成功

        /// <summary>
        /// Implicit numbering makes these 1 through 7, so 8 and 9 have no name.
        /// </summary>
        INTERNAL_ERROR,           // ライブラリもしくはデバイス内部で予期しないエラーが発生した
        NO_MEMORY,                // メモリが確保できない
        DEVICE_NOT_FOUND,         // 指定のデバイスが見つからない
        DEVICE_NOT_READY,         // デバイスへの通信もしくはデバイスからの応答に失敗
        DEVICE_UNSUPPORTED,       // OWLIFT未搭載のデバイスを検出した
        NOT_ENOUGH_SIZE,          // バッファサイズが足りない
        NOT_YET,                  // まだサポートされていない

        /// <summary>
        /// Explicit 10 starts a group by tens, so SENSOR_ERROR is 11 and DIRECTSHOW_ERROR 12;
        /// NULL_POINTER likewise runs 20 through INCOMPATIBLE at 26.
        /// </summary>
        FIRMWARE_ERROR = 10,      // ファームウェアの関数がエラーを返した
        SENSOR_ERROR,             // センサードライバの関数がエラーを返した
        DIRECTSHOW_ERROR,         // DirectShowがエラーを返した

        NULL_POINTER = 20,        // 引数にぬるぽが入った
        INVALID_VALUE,            // 引数の値が不正である
        INVALID_STATE,            // 現在のデバイスの状態では呼び出せない
        FILE_IO_ERROR,            // ファイル入出力エラー
        INVALID_FILE_FORMAT,      // ファイルフォーマットが不正
        END_OF_FILE,              // ファイルポインタがファイル末尾に到達した
        INCOMPATIBLE,             // 異なるバージョン同士なので正しく使用できない
    };

    // デコード形式
    public enum OwDecodeType
    {
        UNKNOWN = -1,

        /// <summary>
        /// The tens digit groups a palette and bit depth, and the units digit picks plain (0),
        /// non-linear AGC (1) or linear AGC (2); for example, LINEAR_AGC_RAINBOW_24 is 42.
        /// </summary>
        RAW_14 = 0,
        TEMPERATURE_16 = 1,
        GRAY_8 = 10,
        NON_LINEAR_AGC_GRAY_8 = 11,
        /// <summary>
        /// Shares 11 with the line above, so the two names are interchangeable and ToString on 11
        /// may give either; the 16-bit groups from 60 have no such alias.
        /// </summary>
        AGC_GRAY_8 = 11,
        LINEAR_AGC_GRAY_8 = 12,
        BLUE_ORANGE_24 = 20,
        NON_LINEAR_AGC_BLUE_ORANGE_24 = 21,
        AGC_BLUE_ORANGE_24 = 21,
        LINEAR_AGC_BLUE_ORANGE_24 = 22,
        BLUE_ORANGE_32 = 30,
        NON_LINEAR_AGC_BLUE_ORANGE_32 = 31,
        AGC_BLUE_ORANGE_32 = 31,
        LINEAR_AGC_BLUE_ORANGE_32 = 32,
        RAINBOW_24 = 40,
        NON_LINEAR_AGC_RAINBOW_24 = 41,
        AGC_RAINBOW_24 = 41,
        LINEAR_AGC_RAINBOW_24 = 42,
        RAINBOW_32 = 50,
        NON_LINEAR_AGC_RAINBOW_32 = 51,
        AGC_RAINBOW_32 = 51,
        LINEAR_AGC_RAINBOW_32 = 52,
        GRAY_16 = 60,
        NON_LINEAR_AGC_GRAY_16 = 61,
        LINEAR_AGC_GRAY_16 = 62,
        BLUE_ORANGE_16 = 70,
        NON_LINEAR_AGC_BLUE_ORANGE_16 = 71,
        LINEAR_AGC_BLUE_ORANGE_16 = 72,
        RAINBOW_16 = 80,
        NON_LINEAR_AGC_RAINBOW_16 = 81,
        LINEAR_AGC_RAINBOW_16 = 82,
    };

    // フレームレート
    public enum OwFrameRate
    {
        DEFAULT = 0,
        /// <summary>
        /// DEFAULT is also 0, so it selects this same rate.
        /// </summary>
        F8P6 = 0,
        F25P9 = 1,
    };

    // 窓補正バージョン
    public enum OwWindowCorrectionType
    {
        NONE = 0,
        GAT05_STD_HOUSING = 1,
    };

    // デバイス設定値に定義されているフラグ
    [Flags]
    public enum OwConfigFlag : ushort
    {
        /// <summary>
        /// Bit 0 of a ushort mask; test it with a bitwise AND so that other bits do not affect the
        /// check.
        /// </summary>
        ALWAYS_ON = 0x1, // ツマミが左右を指していなくても動作する
    }

    // ファームウェアエラー検査によって書き込まれるコード
    public enum OwFirmwareErrorCode : byte
    {
        /// <summary>
        /// Byte-backed, so a code is 0 to 255, and any nonzero code casts to this type without a
        /// named member.
        /// </summary>
        OK = 0x00, // OK
    };

    // 入出力モジュールから返されたエラーコード
    public enum OwHostErrorCode
    {
        OK = 0x00, // OK
    };

    // センサーエラー検査によって書き込まれるコード
    public enum OwSensorErrorCode
    {
        OK = 0x00, // OK
    };
}
