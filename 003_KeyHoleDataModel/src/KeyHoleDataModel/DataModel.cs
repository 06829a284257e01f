using System.Runtime.Serialization;

namespace KeyHoleDataModel
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverterAttribute(typeof(KeyHoleEnumConverter))]
    public enum GroupMemberActions
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "NOACTION")]
        NOACTION = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "CREATED")]
        CREATED = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "DESTROYED")]
        DESTROYED = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "RENAME")]
        RENAME = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "MAP")]
        MAP = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "DELETE")]
        DELETE = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "REQUEST")]
        REQUEST = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "PUBLISHER")]
        PUBLISHER = 7,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverterAttribute(typeof(KeyHoleEnumConverter))]
    public enum PayloadType
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "si")]
        ServiceInformationType = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ud")]
        TableDataType = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "lr")]
        LoginRequestType = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ls")]
        LoginMessageType = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "wsr")]
        WebSocketConnectionResponseType = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "hb")]
        HeartBeatType = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "gm")]
        GroupMemberType = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "al")]
        AssetListType = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "us")]
        UserStatusType = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "sm")]
        StreamMembersType = 9,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverterAttribute(typeof(KeyHoleEnumConverter))]
    public enum ServiceAction
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "PublisherConnected")]
        PublisherConnected = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "PublisherDisconnected")]
        PublisherDisconnected = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "NewPublisherConnected")]
        NewPublisherConnected = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ListenerConnected")]
        ListenerConnected = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ListenerDisconnected")]
        ListenerDisconnected = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "OtherServiceAction")]
        OtherServiceAction = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ListenerRequest")]
        ListenerRequest = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "Destroyed")]
        Destroyed = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "ChannelRenamed")]
        ChannelRenamed = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "CheckOnline")]
        CheckOnline = 9,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverterAttribute(typeof(KeyHoleEnumConverter))]
    public enum StreamAction
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "Create")]
        Create = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "Listen")]
        Listen = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverterAttribute(typeof(KeyHoleEnumConverter))]
    public enum TableUpdateType
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "wt")]
        TableDataType = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "st")]
        TableElementSequenceType = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute(Value = "sd")]
        SubTableDataType = 2,
    }
}
