/*
 * Defines the kinds of action status and an event record pairing a kind with short text and a
 * fuller description.
 */
namespace VelteRix.Prototype.Services;

/// <summary>动作状态的种类。</summary>
internal enum StatusKind { Ok, Busy, Error, Info,
    NetOn, NetOff, CapsOn, CapsOff, ImeChinese, ImeEnglish, InputLang,
    BatteryLow, PowerPlugged, PowerUnplugged, BtConnected, BtDisconnected, MailBroken, ExtBroken }

/// <summary>动作状态事件：种类、短字、完整说明。</summary>
internal sealed record StatusEvent(StatusKind Kind, string Text, string Sub);
