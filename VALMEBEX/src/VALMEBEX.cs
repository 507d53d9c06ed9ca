using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace VALMEBEX
{
  /// <summary>
  /// Custom delegates stand in for Action and Func overloads that the .NET 4.0 Client Profile may
  /// not provide.
  /// </summary>
  public delegate void Action3<T1, T2, T3>(T1 p1, T2 p2, T3 p3);
  public delegate void Action4<T1, T2, T3, T4>(T1 p1, T2 p2, T3 p3, T4 p4);

  /// <summary>
  /// Every enum here starts at 1, so a default (zero) value matches no member and shows a setting
  /// that was never assigned.
  /// </summary>
  public enum BackoffMode
  {
    Additive = 1,
    Constant = 2,
    None = 3
  }

  /// <summary>
  /// A delegate that deserializes the target type from the provided data.
  /// This delegate is called for a each field or property defined in the serialized data destructured into name and value strings.
  /// This is a low level callback optimized for high performance. It's used to avoid boxing value types. 
  /// </summary>
  /// <param name="target">The deserialization target.</param>
  /// <param name="name">The name of the serialized field or property. <example>"$ID"</example></param>
  /// <param name="valueJson">The JSON representation of the serialized value. <example>true, 123, 12.5, "hello", {}, []</example></param>
  public delegate void DeserializeCallback<T>(T target, string name, string valueJson);

  public delegate void DoubleAction<T1, T2>(T1 p1, T2 p2);
  public delegate R DoubleFunction<T1, T2, R>(T1 p1, T2 p2);
  public delegate void EmptyAction();
  public delegate R EmptyFunction<R>();
  public enum FileAccess
  {
    Read = 1,
    Write = 2,
    CreateReadWrite = 3
  }

  public delegate R Function3<T1, T2, T3, R>(T1 p1, T2 p2, T3 p3);
  public delegate R Function4<T1, T2, T3, T4, R>(T1 p1, T2 p2, T3 p3, T4 p4);

  public enum HttpMethod
  {
    Get = 1,
    Head = 2,
    Post = 3,
    Put = 4,
    Patch = 5,
    Delete = 6
  }

  enum JsonCheckerMode
  {
    Array = 1,
    Done = 2,
    Key = 3,
    Object = 4,
    String = 5
  }

  /// <summary>
  /// Ordered by severity, so a level comparison can filter messages. None is highest, so it ranks
  /// above every real level.
  /// </summary>
  public enum LogLevel
  {
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5,
    None = 6
  }

  /// <summary>
  /// A delegate that serializes the source type into any standard key/value dictionary with string values. 
  /// The dictionary reference is the target and should be updated with values from the source.
  /// This is a low level callback optimized for high performance. It's used to avoid boxing value types. 
  /// </summary>
  /// <param name="source">The object to serialize.</param>
  /// <param name="jsonObject">The serialization target dictionary where the values are already serialized to JSON.</param>
  public delegate void SerializeCallback<T>(T source, Dictionary<string, string> jsonObject);

  public delegate void SingleAction<T>(T p);
  public delegate R SingleFunction<T, R>(T p);
  enum StringType
  {
    None = 1,
    Single = 2,
    Double = 3
  }

  /// <summary>
  /// Members are numbered from 1, not from the protocol opcodes, so a frame's opcode needs an
  /// explicit mapping to these values.
  /// </summary>
  enum WebSocketFrameType
  {
    Unknown = 1,
    Continuation = 2,
    Text = 3,
    Binary = 4,
    Close = 5,
    Ping = 6,
    Pong = 7
  }

  /// <summary>
  /// Values equal the WebSocket close status codes defined by RFC 6455, so a cast to int yields the
  /// two-byte code sent or read in a close frame. Do not renumber them.
  /// </summary>
  public enum WebSocketStatusCode
  {
    Normal = 1000,
    GoingAway = 1001,
    ProtocolError = 1002,
    InvalidType = 1003,
    /// <summary>
    /// 1005, 1006 and 1015 are reserved by RFC 6455 for reporting locally and must never be sent in
    /// a close frame.
    /// </summary>
    NoStatus = 1005,
    Abnormal = 1006,
    InvalidData = 1007,
    PolicyViolation = 1008,
    MessageTooLarge = 1009,
    UnsupportedExtension = 1010,
    UnexpectedCondition = 1011,
    SecureHandshakeFailure = 1015
  }
}
