namespace CyviTia.Phone.Net
{
    using System;
    using System.Linq;
    using System.Net;

    #region Enums

    /// <summary>
    /// Stored as a byte; Absent is 0, so the default value is Absent.
    /// </summary>
    public enum GroupMemberPresenceStates : byte
    {
        Absent,
        Present
    }

    /// <summary>
    /// Represents the possible packet contents types.
    /// </summary>
    public enum PacketType : byte
    {
        /// <summary>
        /// Represents a packet with no content.
        /// </summary>
        PresenceRequest = 1,

        /// <summary>
        /// Represents a packet with PresenceResponsePacket content.
        /// </summary>
        PresenceResponse,

        /// <summary>
        /// Asks for a port to talk when they want to interconnect.
        /// </summary>
        RegisterMember,

        /// <summary>
        /// Tells people that we are leaving.
        /// </summary>
        LeaveGroup,

        /// <summary>
        /// Only sends a text message.
        /// </summary>
        TextMessage,

        /// <summary>
        /// Represents a packet with a controller state.
        /// </summary>
        ControllerState,

        /// <summary>
        /// Represents a packet with a game state.
        /// </summary>
        GameState,

        /// <summary>
        /// Represents a request to send peer information.
        /// </summary>
        InfoRequest,

        /// <summary>
        /// Represents a response containing peer information.
        /// </summary>
        InfoResponse,

        /// <summary>
        /// Represents a request to send readiness information or simple string messages.
        /// </summary>
        ReadinessRequest,

        /// <summary>
        /// Indicates a member is ready to start a new game.
        /// </summary>
        PlayerReady,

        /// <summary>
        /// Indicates a member is not ready to start a new game.
        /// </summary>
        PlayerNotReady,

        /// <summary>
        /// Ping or pong packet.
        /// </summary>
        Ping,

        /// <summary>
        /// Ping response.
        /// </summary>
        PingResponse,

        /// <summary>
        /// Data Transfer.
        /// </summary>
        DataTransfer,

        /// <summary>
        /// Data Transfer initializator. Contains a hash.
        /// </summary>
        DataTransferInit,

        /// <summary>
        /// Data transfer Ack.
        /// </summary>
        DTR_Ack = 0x88,

        /// <summary>
        /// Data transfer NAK.
        /// </summary>
        DTR_Nak = 0x48,

        /// <summary>
        /// Data transfer Abort.
        /// </summary>
        DTR_Abort = 0x28
    }

    #endregion Enums

    /// <summary>
    /// Interface that declares a packet to send through UDP.
    /// </summary>
    public interface IMulticastPacket : IDisposable
    {
        /// <summary>
        /// Gets or sets the length of the packet contents.
        /// </summary>
        ushort ContentSize { get; set; }

        /// <summary>
        /// Gets the raw data of the packet.
        /// </summary>
        byte[] Data { get; }

        /// <summary>
        /// The offset is absolute in Data, not relative to the content: DataTransferPacket.Sequence
        /// reads GetInt32(HeaderLength).
        /// </summary>
        int GetInt32(ushort offset);

        /// <summary>
        /// start is absolute and length is in bytes; GroupMember passes HeaderLength + 1 to skip
        /// the leading byte of a PresenceResponse.
        /// </summary>
        string GetText(ushort start, ushort length);

        ushort GetUint16(ushort offset);

        float GetSingle(ushort offset);
        
        /// <summary>
        /// Takes an int offset, unlike the ushort offsets of the getters.
        /// </summary>
        void SetSingle(float value, int offset);
        
        /// <summary>
        /// Gets or sets the sender of the packet.
        /// </summary>
        IPEndPoint Sender { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the packet's sender.
        /// </summary>
        byte SenderID { get; set; }

        /// <summary>
        /// Gets a string decoded from the packet's contents.
        /// </summary>
        string TextData { get; }

        /// <summary>
        /// Gets or sets the packet's transfer identifier.
        /// </summary>
        ushort TransferID { get; set; }

        /// <summary>
        /// Gets or sets the type of the packet's contents.
        /// </summary>
        PacketType Type { get; set; }
    }
}
