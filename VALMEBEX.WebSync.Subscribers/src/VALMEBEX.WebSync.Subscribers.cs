/*
 * Adds subscriber presence notifications to a WebSync client. When a subscribe request carries an
 * OnClientSubscribe or OnClientUnsubscribe callback, each channel is paired with a shadow channel
 * under "/fm/subscribers". The shadow channels are removed again from what the caller sees, and
 * messages arriving on them are decoded into SubscriberChange objects that fire the callbacks. The
 * callbacks and the request's dynamic properties are stored on the client under keys built from
 * the shadow channel name, and an unsubscribe response listing that shadow channel clears them.
 * Serializer converts changes and the per-channel subscribed-client map to and from JSON, which
 * Base stores as an extension value.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync.Subscribers
{
  #region Base
  #pragma warning disable 1591
  #region Base
  // ------------------------------------------------------------------------------
  public static class Base
  {
    /// <summary>
    /// Extension key under which the channel-to-clients map is stored as raw JSON on any
    /// Extensible.
    /// </summary>
    public const string SubscribersExtensionName = "fm.subscribers";
    /// <summary>
    /// Joined to a channel name with no separator, so "/chat" becomes "/fm/subscribers/chat"; the
    /// shadow-channel filters further down test for this prefix.
    /// </summary>
    public const string SubscribersChannelPrefix = "/fm/subscribers";

    public static void SetSubscribedClients(WebSync.Extensible extensible, Dictionary<string, SubscribedClient[]> subscribedClients)
    {
      // Serializes the whole map into one JSON object keyed by channel and stores it under
      // SubscribersExtensionName.
      extensible.SetExtensionValueJson(SubscribersExtensionName, Serializer.SerializeSubscribedClients(subscribedClients));
    }

    public static Dictionary<string, SubscribedClient[]> GetSubscribedClients(WebSync.Extensible extensible)
    {
      // A null parse result becomes an exception instead of a return value, so callers get either
      // a dictionary or an error and never null.
      Dictionary<string, SubscribedClient[]> result = Serializer.DeserializeSubscribedClients(extensible.GetExtensionValueJson(SubscribersExtensionName));
      if (result == null)
      {
        throw new Exception("Subscribed clients could not be parsed. Is the server missing a reference to the Subscribers extension?");
      }
      return result;
    }
  }
  #endregion

  #region ClientUnsubscribeArgs
  // ------------------------------------------------------------------------------
  /// <summary>
  /// Encapsulates the client disconnect request response details.
  /// </summary>
  public class ClientUnsubscribeArgs : WebSync.BaseSuccessArgs
  {
    #region constructors
    //------------------------------------------------------------------------------------------------

    #region ClientUnsubscribeArgs()
    /// <summary>
    /// Initializes a new instance of the ClientUnsubscribeArgs class.
    /// </summary>
    public ClientUnsubscribeArgs(string channel, SubscribedClient unsubscribedClient)
      : base()
    {
      // Client_OnReceive builds these args with the channel already stripped of the
      // "/fm/subscribers" prefix, so Channel holds the caller's own channel name.
      _Channel = channel;
      _UnsubscribedClient = unsubscribedClient;
    }
    #endregion

    #endregion

    #region fields
    //------------------------------------------------------------------------------------------------
    internal string _Channel;
    internal SubscribedClient _UnsubscribedClient;
    #endregion

    #region properties
    //------------------------------------------------------------------------------------------------

    #region Channel
    /// <summary>
    /// Gets the channel that the client disconnected from.
    /// </summary>
    public string Channel
    {
      get
      {
        return _Channel;
      }
    }
    #endregion

    #region UnsubscribedClient
    /// <summary>
    /// Gets more information about the client that disconnected from the channel.
    /// </summary>
    public SubscribedClient UnsubscribedClient
    {
      get
      {
        return _UnsubscribedClient;
      }
    }
    #endregion

    #endregion
  }
  #endregion

  #region Serializer
  // ------------------------------------------------------------------------------
  internal class Serializer
  {
    #region fields
    //------------------------------------------------------------------------------------------------

    #region subscribedClientSerializer
    private static VALMEBEX.SerializeCallback<Dictionary<string, SubscribedClient[]>> subscribedClientSerializer = delegate(Dictionary<string, SubscribedClient[]> subscribedClients, Dictionary<string, string> jsonObject)
    {
      // Each channel key becomes one JSON property whose value is that channel's client array,
      // e.g. {"/chat":[...],"/news":[...]}.
      foreach (string channel in subscribedClients.Keys)
      {
        jsonObject[channel] = SubscribedClient.ToJsonMultiple(subscribedClients[channel]);
      }
    };
    #endregion

    #region subscribedClientDeserializer
    /// <summary>
    /// Factory the deserializer calls first; the per-property callback below then fills the empty
    /// dictionary it returns.
    /// </summary>
    private static VALMEBEX.EmptyFunction<Dictionary<string, SubscribedClient[]>> createSubscribedClientsCallback = delegate()
    {
      return new Dictionary<string, SubscribedClient[]>();
    };
    private static VALMEBEX.DeserializeCallback<Dictionary<string, SubscribedClient[]>> subscribedClientDeserializer = delegate(Dictionary<string, SubscribedClient[]> subscribedClients, string name, string valueJson)
    {
      // Each JSON property name is taken as a channel name; if a name appears twice, the later
      // value overwrites the earlier one.
      subscribedClients[name] = SubscribedClient.FromJsonMultiple(valueJson);
    };
    #endregion

    #region subscriberChangeSerializer
    private static VALMEBEX.SerializeCallback<SubscriberChange> subscriberChangeSerializer = delegate(SubscriberChange subscriberChange, Dictionary<string, string> jsonObject)
    {
      // A null client is left out of the JSON entirely, while "type" is always written.
      if (subscriberChange.Client != null)
      {
        jsonObject["client"] = SubscribedClient.ToJson(subscriberChange.Client);
      }
      // Throws for an enum value outside Subscribe and Unsubscribe, including the default 0.
      jsonObject["type"] = Serializer.SerializeSubscriberChangeType(subscriberChange.Type);
    };
    #endregion

    #region subscriberChangeDeserializer
    private static VALMEBEX.EmptyFunction<SubscriberChange> createSubscriberChangeCallback = delegate()
    {
      return new SubscriberChange();
    };
    private static VALMEBEX.DeserializeCallback<SubscriberChange> subscriberChangeDeserializer = delegate(SubscriberChange subscriberChange, string name, string valueJson)
    {
      // Property names other than "client" and "type" are ignored, so fields missing from the JSON
      // keep the defaults set by createSubscriberChangeCallback.
      switch (name)
      {
        case "client":
          subscriberChange.Client = SubscribedClient.FromJson(valueJson);
          break;
        case "type":
          subscriberChange.Type = Serializer.DeserializeSubscriberChangeType(valueJson);
          break;
      }
    };
    #endregion

    #endregion

    #region functions
    //------------------------------------------------------------------------------------------------

    #region SerializeSubscribedClients()
    public static string SerializeSubscribedClients(Dictionary<string, SubscribedClient[]> subscribedClients)
    {
      return VALMEBEX.Serializer.SerializeObject<Dictionary<string, SubscribedClient[]>>(subscribedClients, subscribedClientSerializer);
    }
    #endregion

    #region DeserializeSubscribedClients()
    public static Dictionary<string, SubscribedClient[]> DeserializeSubscribedClients(string subscribedClientsJson)
    {
      return VALMEBEX.Serializer.DeserializeObject<Dictionary<string, SubscribedClient[]>>(subscribedClientsJson, createSubscribedClientsCallback, subscribedClientDeserializer);
    }
    #endregion

    #region SerializeSubscriberChange()

    public static string SerializeSubscriberChange(SubscriberChange subscriberChange)
    {
      return VALMEBEX.Serializer.SerializeObjectFast<SubscriberChange>(subscriberChange, subscriberChangeSerializer);
    }
    #endregion

    #region DeserializeSubscriberChange()

    public static SubscriberChange DeserializeSubscriberChange(string subscriberChangeJson)
    {
      return VALMEBEX.Serializer.DeserializeObjectFast<SubscriberChange>(subscriberChangeJson, createSubscriberChangeCallback, subscriberChangeDeserializer);
    }
    #endregion

    #region SerializeSubscriberChangeType()

    public static string SerializeSubscriberChangeType(SubscriberChangeType subscriberChangeType)
    {
      string json;
      // Maps the enum to a lowercase word and then JSON-encodes it as a string, e.g. Subscribe
      // gives "subscribe" in quotes; any other value throws.
      switch (subscriberChangeType)
      {
        case SubscriberChangeType.Subscribe:
          json = "subscribe";
          break;
        case SubscriberChangeType.Unsubscribe:
          json = "unsubscribe";
          break;
        default:
          throw new Exception("Unknown subscriber change type.");
      }
      return VALMEBEX.Serializer.SerializeString(json);
    }
    #endregion

    #region DeserializeSubscriberChangeType()

    public static SubscriberChangeType DeserializeSubscriberChangeType(string subscriberChangeTypeJson)
    {

      // The input is decoded as a JSON string first, so it must be quoted. The switch then
      // compares ordinally and is case-sensitive, so "Subscribe" throws.
      string json = VALMEBEX.Serializer.DeserializeString(subscriberChangeTypeJson);
      switch (json)
      {
        case "subscribe":
          return SubscriberChangeType.Subscribe;
        case "unsubscribe":
          return SubscriberChangeType.Unsubscribe;
        default:
          throw new Exception("Unknown subscriber change type.");
      }
    }
    #endregion

    #endregion
  }
  #endregion

  #region SubscribeArgsExtensions
  // ------------------------------------------------------------------------------
  public static class SubscribeArgsExtensions
  {
    #region fields
    //------------------------------------------------------------------------------------------------
    private static string OnClientSubscribePropertyName = "fm.subscribers.onClientSubscribe";
    /// <summary>
    /// Names under which callbacks are kept on SubscribeArgs. They also begin the per-channel keys
    /// stored on the client (see GetOnClientSubscribeKey).
    /// </summary>
    private static string OnClientUnsubscribePropertyName = "fm.subscribers.onClientUnsubscribe";
    #endregion

    #region constructors
    //------------------------------------------------------------------------------------------------

    #region SubscribeArgsExtensions()
    static SubscribeArgsExtensions()
    {
      // Runs once, before the first use of any static member of this class, such as the first
      // SetOnClientSubscribe call. From then on these handlers are attached to the static Client
      // events for every request.
      WebSync.Client.OnSubscribeRequest += Client_OnSubscribeRequest;
      WebSync.Client.OnSubscribeResponse += Client_OnSubscribeResponse;
      WebSync.Client.OnSubscribeEnd += Client_OnSubscribeEnd;
      WebSync.Client.OnUnsubscribeRequest += Client_OnUnsubscribeRequest;
      WebSync.Client.OnUnsubscribeResponse += Client_OnUnsubscribeResponse;
    }
    #endregion

    #endregion

    #region functions
    //------------------------------------------------------------------------------------------------

    #region SetOnClientSubscribe()
    public static SubscribeArgs SetOnClientSubscribe(this SubscribeArgs args, SingleAction<ClientSubscribeArgs> onClientSubscribe)
    {
      // Returns the same args so calls can be chained onto a subscribe request.
      args.SetDynamicValue(OnClientSubscribePropertyName, onClientSubscribe);
      return args;
    }
    #endregion

    #region GetOnClientSubscribe()
    public static SingleAction<ClientSubscribeArgs> GetOnClientSubscribe(this SubscribeArgs args)
    {
      // A direct cast: a value of another type stored under this name throws InvalidCastException.
      return (SingleAction<ClientSubscribeArgs>)args.GetDynamicValue(OnClientSubscribePropertyName);
    }
    #endregion

    #region SetOnClientUnsubscribe()
    public static SubscribeArgs SetOnClientUnsubscribe(this SubscribeArgs args, SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe)
    {
      args.SetDynamicValue(OnClientUnsubscribePropertyName, onClientUnsubscribe);
      return args;
    }
    #endregion

    #region GetOnClientUnsubscribe()
    public static SingleAction<ClientUnsubscribeArgs> GetOnClientUnsubscribe(this SubscribeArgs args)
    {
      return (SingleAction<ClientUnsubscribeArgs>)args.GetDynamicValue(OnClientUnsubscribePropertyName);
    }
    #endregion

    #region Client_OnSubscribeRequest()
    private static void Client_OnSubscribeRequest(Client client, ClientSubscribeRequestArgs args)
    {
      SingleAction<ClientSubscribeArgs> onClientSubscribe = args.MethodArgs.GetOnClientSubscribe();
      SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = args.MethodArgs.GetOnClientUnsubscribe();

      // Shadow channels are added only when at least one callback is set, so plain subscribes are
      // left untouched.
      if ((onClientSubscribe != null) || (onClientUnsubscribe != null))
      {
        List<string> channels = new List<string>();
        // Example: ["/a","/b"] becomes ["/a","/fm/subscribers/a","/b","/fm/subscribers/b"], so the
        // server also subscribes the client to each shadow channel.
        foreach (string channel in args.MethodArgs.Channels)
        {
          channels.Add(channel);
          channels.Add(Base.SubscribersChannelPrefix + channel);
        }
        args.MethodArgs.Channels = channels.ToArray();
      }
    }
    #endregion

    #region Client_OnSubscribeResponse()
    private static void Client_OnSubscribeResponse(Client client, ClientSubscribeResponseArgs args)
    {
      // Failed responses pass through unchanged, with their shadow channels still listed.
      if (args.Exception != null) { return; }

      List<string> channels = new List<string>();
      foreach (string channel in args.Response.Channels)
      {
        // Removes the shadow channels from both the request args and the response, so the caller
        // sees only the channels it asked for.
        if (channel.StartsWith("/fm/subscribers/") == false)
        {
          channels.Add(channel);
        }
      }

      // Two separate arrays are assigned, so later changes to one list do not affect the other.
      args.MethodArgs.Channels = channels.ToArray();
      args.Response.Channels = channels.ToArray();
    }
    #endregion

    #region Client_OnSubscribeEnd()
    private static void Client_OnSubscribeEnd(Client client, ClientSubscribeEndArgs args)
    {
      if (args.Exception != null) { return; }

      SingleAction<ClientSubscribeArgs> onClientSubscribe = args.MethodArgs.GetOnClientSubscribe();
      SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = args.MethodArgs.GetOnClientUnsubscribe();

      if ((onClientSubscribe != null) || (onClientUnsubscribe != null))
      {
        // Each response channel is prefixed here, so this expects the caller-facing names that
        // remain after Client_OnSubscribeResponse has filtered them.
        foreach (string channel in args.Response.Channels)
        {
          string subscribersChannel = Base.SubscribersChannelPrefix + channel;
          // Both callbacks are stored even if one is null, overwriting whatever an earlier
          // subscribe stored for the same channel; keys are per shadow channel, so different
          // channels can have different callbacks.
          client.SetDynamicValue(GetOnClientSubscribeKey(subscribersChannel), onClientSubscribe);
          client.SetDynamicValue(GetOnClientUnsubscribeKey(subscribersChannel), onClientUnsubscribe);
          // The subscribe request's dynamic properties are saved so each later callback's args can
          // carry them.
          client.SetDynamicValue(GetDynamicPropertiesKey(subscribersChannel), args.MethodArgs.DynamicProperties);
          // Sends messages on the shadow channel to Client_OnReceive instead of the normal receive
          // path.
          args.Client.SetCustomOnReceive(subscribersChannel, Client_OnReceive);
        }
      }
    }
    #endregion

    #region GetOnClientSubscribeKey()
    private static string GetOnClientSubscribeKey(string subscribersChannel)
    {
      // Example: "fm.subscribers.onClientSubscribe" + "/fm/subscribers/chat" gives
      // "fm.subscribers.onClientSubscribe/fm/subscribers/chat".
      return (OnClientSubscribePropertyName + subscribersChannel);
    }
    #endregion

    #region GetOnClientUnsubscribeKey()
    private static string GetOnClientUnsubscribeKey(string subscribersChannel)
    {
      return (OnClientUnsubscribePropertyName + subscribersChannel);
    }
    #endregion

    #region GetDynamicPropertiesKey()
    private static string GetDynamicPropertiesKey(string subscribersChannel)
    {
      return ("fm.subscribers.dynamicProperties" + subscribersChannel);
    }
    #endregion

    #region Client_OnReceive()
    private static void Client_OnReceive(SubscribeReceiveArgs e)
    {
      // The shadow-channel payload is a SubscriberChange JSON object with "client" and "type".
      SubscriberChange subscriberChange = Serializer.DeserializeSubscriberChange(e.DataJson);

      // don't process events for ourselves coming from the server
      if (subscriberChange.Client.ClientId != e.Client.ClientId)
      {
        // e.Channel is the shadow channel, so the key matches the one written in
        // Client_OnSubscribeEnd; "as" gives null when nothing of that type is stored.
        Dictionary<string, object> dynamicProperties = (e.Client.GetDynamicValue(GetDynamicPropertiesKey(e.Channel)) as Dictionary<string, object>);

        // Any type other than Subscribe, including the default 0 left when "type" is missing, goes
        // to the unsubscribe branch.
        if (subscriberChange.Type == SubscriberChangeType.Subscribe)
        {
          SingleAction<ClientSubscribeArgs> onClientSubscribe = (e.Client.GetDynamicValue(GetOnClientSubscribeKey(e.Channel)) as SingleAction<ClientSubscribeArgs>);

          if (onClientSubscribe != null)
          {
            // Substring removes the prefix, so "/fm/subscribers/chat" becomes "/chat". Timestamp,
            // client, stored properties and extensions are copied from the receive args.
            ClientSubscribeArgs args = new ClientSubscribeArgs(e.Channel.Substring(Base.SubscribersChannelPrefix.Length), subscriberChange.Client) { Timestamp = e.Timestamp, Client = e.Client, DynamicProperties = dynamicProperties };
            args.CopyExtensions(e);
            try { onClientSubscribe(args); }
            catch (Exception error)
            {
              // An exception thrown by the user callback goes first to the client's
              // unhandled-exception handling; only when that returns false is it rethrown
              // asynchronously with a location label.
              if (e.Client.RaiseUnhandledException(error) == false)
              {
                AsyncException.AsyncThrow(error, "Client -> Subscribe -> OnClientSubscribe");
              }
            }
          }
        }
        else
        {
          // Looked up in the same way as the subscribe callback, under the key built from the
          // shadow channel.
          SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe = (e.Client.GetDynamicValue(GetOnClientUnsubscribeKey(e.Channel)) as SingleAction<ClientUnsubscribeArgs>);

          if (onClientUnsubscribe != null)
          {
            ClientUnsubscribeArgs args = new ClientUnsubscribeArgs(e.Channel.Substring(Base.SubscribersChannelPrefix.Length), subscriberChange.Client) { Timestamp = e.Timestamp, Client = e.Client, DynamicProperties = dynamicProperties };
            args.CopyExtensions(e);
            try { onClientUnsubscribe(args); }
            catch (Exception error)
            {
              if (e.Client.RaiseUnhandledException(error) == false)
              {
                AsyncException.AsyncThrow(error, "Client -> Subscribe -> OnClientUnsubscribe");
              }
            }
          }
        }
      }
    }
    #endregion

    #region Client_OnUnsubscribeRequest()
    private static void Client_OnUnsubscribeRequest(Client client, ClientUnsubscribeRequestArgs e)
    {
      // Unlike subscribe, shadow channels are always added here, even when no callbacks were
      // registered for these channels.
      List<string> channels = new List<string>();
      foreach (string channel in e.MethodArgs.Channels)
      {
        channels.Add(channel);
        channels.Add(Base.SubscribersChannelPrefix + channel);
      }
      e.MethodArgs.Channels = channels.ToArray();
    }
    #endregion

    #region Client_OnUnsubscribeResponse()
    private static void Client_OnUnsubscribeResponse(Client client, ClientUnsubscribeResponseArgs e)
    {
      // On failure nothing is cleaned up, so stored callbacks and receive handlers stay in place.
      if (e.Exception != null) { return; }

      foreach (string channel in e.Response.Channels)
      {
        // Removes the receive handler and all three stored values. The keys are built from the
        // shadow name, just as in Client_OnSubscribeEnd, so they match.
        if (channel.StartsWith(Base.SubscribersChannelPrefix))
        {
          e.Client.UnsetCustomOnReceive(channel);
          e.Client.UnsetDynamicValue(GetOnClientSubscribeKey(channel));
          e.Client.UnsetDynamicValue(GetOnClientUnsubscribeKey(channel));
          e.Client.UnsetDynamicValue(GetDynamicPropertiesKey(channel));
        }
      }

      // The same filter as in Client_OnSubscribeResponse, applied after cleanup because cleanup
      // still needs the shadow names.
      List<string> channels = new List<string>();
      foreach (string channel in e.Response.Channels)
      {
        if (channel.StartsWith("/fm/subscribers/") == false)
        {
          channels.Add(channel);
        }
      }

      e.MethodArgs.Channels = channels.ToArray();
      e.Response.Channels = channels.ToArray();
    }
    #endregion

    #endregion
  }
  #endregion

  #region SubscriberChange
  // ------------------------------------------------------------------------------
  /// <summary>
  /// Represents a change in subscription.
  /// </summary>
  public class SubscriberChange : Serializable
  {
    #region constructors
    //------------------------------------------------------------------------------------------------

    #region SubscriberChange()
    /// <summary>
    /// Initializes a new instance of the SubscriberChange class.
    /// </summary>
    public SubscriberChange()
      : base()
    {
    }
    #endregion

    #endregion

    #region fields
    //------------------------------------------------------------------------------------------------
    private SubscribedClient _Client;
    /// <summary>
    /// The default 0 is not a defined member; see SubscriberChangeType.
    /// </summary>
    private SubscriberChangeType _Type;
    #endregion

    #region properties
    //------------------------------------------------------------------------------------------------

    #region Client
    /// <summary>
    /// The client that changed.
    /// </summary>
    public SubscribedClient Client
    {
      get { return _Client; }
      // Each setter also sets the inherited IsDirty flag before storing the value.
      set { this.IsDirty = true; _Client = value; }
    }
    #endregion

    #region Type
    /// <summary>
    /// The type of change performed.
    /// </summary>
    public SubscriberChangeType Type
    {
      get { return _Type; }
      set { this.IsDirty = true; _Type = value; }
    }
    #endregion
    #endregion

    #region functions
    //------------------------------------------------------------------------------------------------

    #region ToJson()
    /// <summary>
    /// Performs JSON serialization.
    /// </summary>
    public string ToJson()
    {
      // Forwards to the static overload, which uses the same Serializer callbacks that
      // Client_OnReceive relies on.
      return SubscriberChange.ToJson(this);
    }

    /// <summary>
    /// Performs JSON serialization.
    /// </summary>
    public static string ToJson(SubscriberChange subscriberChange)
    {
      return Serializer.SerializeSubscriberChange(subscriberChange);
    }
    #endregion

    #region FromJson()
    /// <summary>
    /// Performs JSON deserialization.
    /// </summary>
    public static SubscriberChange FromJson(string subscriberChangeJson)
    {
      // Properties absent from the JSON keep their defaults: a null Client and a Type of 0.
      return Serializer.DeserializeSubscriberChange(subscriberChangeJson);
    }
    #endregion

    #endregion
  }
  #endregion

  #region ClientSubscribeArgs
  // ------------------------------------------------------------------------------
  /// <summary>
  /// Encapsulates the client connect request response details.
  /// </summary>
  public class ClientSubscribeArgs : WebSync.BaseSuccessArgs
  {
    #region constructors
    //------------------------------------------------------------------------------------------------

    #region ClientSubsribeArgs()
    /// <summary>
    /// Initializes a new instance of the ClientSubscribeArgs class.
    /// </summary>
    public ClientSubscribeArgs(string channel, SubscribedClient subscribedClient)
      : base()
    {
      // Built in Client_OnReceive with the prefix already stripped from the channel name.
      _Channel = channel;
      _SubscribedClient = subscribedClient;
    }
    #endregion

    #endregion

    #region fields
    //------------------------------------------------------------------------------------------------
    internal string _Channel;
    internal SubscribedClient _SubscribedClient;
    #endregion

    #region properties
    //------------------------------------------------------------------------------------------------

    #region Channel
    /// <summary>
    /// Gets the channel that the client subscribed to.
    /// </summary>
    public string Channel
    {
      get
      {
        return _Channel;
      }
    }
    #endregion

    #region SubscribedClient
    /// <summary>
    /// Gets more information about the client that subscribed to the channel.
    /// </summary>
    public SubscribedClient SubscribedClient
    {
      get
      {
        return _SubscribedClient;
      }
    }
    #endregion

    #endregion
  }
  #endregion

  #region Subscribers Types
  // ------------------------------------------------------------------------------
  /// <summary>
  /// Represents the type of change.
  /// </summary>
  public enum SubscriberChangeType
  {
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches neither member;
    /// SerializeSubscriberChangeType throws for it, and Client_OnReceive treats it as an
    /// unsubscribe.
    /// </summary>
    Subscribe = 1,
    Unsubscribe = 2
  }
  #endregion

  #region SubscribeSuccessArgsExtensions
  // ------------------------------------------------------------------------------
  /// <summary>
  /// Extensions on WebSync.SubscribeSuccessArgs
  /// </summary>
  public static class SubscribeSuccessArgsExtensions
  {
    #region functions
    //------------------------------------------------------------------------------------------------

    #region GetSubscribedClients()
    public static Dictionary<string, SubscribedClient[]> GetSubscribedClients(this WebSync.SubscribeSuccessArgs args)
    {
      // Reads the map from the success args' extensions and throws when the value is absent or
      // cannot be parsed, as Base.GetSubscribedClients does.
      return Base.GetSubscribedClients(args);
    }
    #endregion

    #endregion
  }
  #endregion
  #endregion
}
