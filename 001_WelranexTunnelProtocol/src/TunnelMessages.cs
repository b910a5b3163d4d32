/*
 * Declares the string names for admin actions and a System.Text.Json source-generated context for
 * the tunnel message types. The context's options make generated serializers write camelCase
 * property names, leave out null properties when writing, and read and write enums as their names
 * rather than numbers. Only the types listed on the context get generated metadata.
 */
using System;
using System.Collections.Generic;
using Json = System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// Uppercase snake-case action names grouped as constants, so senders and receivers can share one
/// spelling.
/// </summary>
public static class SbcAdminActions
{
    public const string CheckUpdate = "CHECK_UPDATE";
    public const string Update = "UPDATE";
    public const string GetSoftware = "GET_SOFTWARE";
    public const string Reboot = "REBOOT";
    public const string LogLevelGet = "LOG_LEVEL_GET";
    public const string LogLevelSet = "LOG_LEVEL_SET";
    public const string LogLevelReset = "LOG_LEVEL_RESET";
    /// <summary>
    /// Spelled LOGCONFIG as one word, unlike the LOG_LEVEL_ names above, so code matching these
    /// strings must use this exact form.
    /// </summary>
    public const string LogConfigGet = "LOGCONFIG_GET";
    public const string LogConfigSave = "LOGCONFIG_SAVE";
    public const string Rollback = "ROLLBACK";
    public const string GetSbcConfig = "GET_SBC_CONFIG";
    public const string SaveSbcConfig = "SAVE_SBC_CONFIG";
}

[Json.JsonSourceGenerationOptions(
    PropertyNamingPolicy = Json.JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = Json.JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[Json.JsonSerializable(typeof(HelloMessage))]
[Json.JsonSerializable(typeof(HelloAck))]
[Json.JsonSerializable(typeof(MediaKeying))]
[Json.JsonSerializable(typeof(MediaOpen))]
[Json.JsonSerializable(typeof(MediaClose))]
[Json.JsonSerializable(typeof(TcpOpen))]
[Json.JsonSerializable(typeof(TcpClose))]
[Json.JsonSerializable(typeof(FileRequest))]
[Json.JsonSerializable(typeof(FileClose))]
[Json.JsonSerializable(typeof(SbcAdminCommand))]
[Json.JsonSerializable(typeof(SbcAdminResult))]
[Json.JsonSerializable(typeof(ResumeRequest))]
[Json.JsonSerializable(typeof(ResumeAck))]
[Json.JsonSerializable(typeof(TunnelError))]
[Json.JsonSerializable(typeof(SbcStatus))]
[Json.JsonSerializable(typeof(MediaStats))]
[Json.JsonSerializable(typeof(SbcLogBatch))]
[Json.JsonSerializable(typeof(SbcLogLine))]
[Json.JsonSerializable(typeof(SbcLogAck))]
public partial class TunnelJsonContext : Json.JsonSerializerContext
{
}
