namespace KeyHoleDataModel {
using System = global::System;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "11.6.1.0 (Newtonsoft.Json v13.0.0.0)")]
public partial class DataPolicy
{
    [Newtonsoft.Json.JsonProperty("FloatPrecision", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public double FloatPrecision { get; set; } = 0.0000001;

    [Newtonsoft.Json.JsonProperty("MaxStringLength", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int MaxStringLength { get; set; } = 128;

    [Newtonsoft.Json.JsonProperty("Format", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Format { get; set; } = "json";

    [Newtonsoft.Json.JsonProperty("FormatVersion", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string FormatVersion { get; set; } = "1.0";

    [Newtonsoft.Json.JsonProperty("MaxTableRows", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int MaxTableRows { get; set; } = 1000;

    [Newtonsoft.Json.JsonProperty("MaxTableColumns", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int MaxTableColumns { get; set; } = 100;

    private System.Collections.Generic.IDictionary<string, object>? _additionalProperties;

    [Newtonsoft.Json.JsonExtensionData]
    public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
    {
        get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
        set { _additionalProperties = value; }
    }
}
}
