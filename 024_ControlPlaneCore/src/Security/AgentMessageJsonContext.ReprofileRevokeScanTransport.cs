/*
 * Supplies System.Text.Json serialization metadata for three agent commands: revoking from an
 * internal CA, scanning endpoints, and setting the transport. It also supplies the
 * constructor-parameter table for a ten-string package descriptor. Each command has a cached
 * public property that asks Options for the type info. That request reaches a Create_ method,
 * which builds object metadata from a property initializer, a constructor-parameter initializer
 * and a fast-path serialize handler. Reading goes through the parameterized creator, whose
 * argument slots follow the parameter table's positions. Writing goes through the serialize
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Security;

internal partial class AgentMessageJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Describes ten string constructor parameters, Runtime through SigningCertificateSha256, at
    /// positions 0 to 9. None is marked as having a default, so the descriptor's constructor is
    /// given a value for every one of them.
    /// </summary>
    private static JsonParameterInfoValues[] ReprofilePackageDescriptorCtorParamInit()
    {
        // Array order equals Position order. A reader that fills constructor arguments by position
        // depends on the two agreeing, so reordering entries without renumbering them would put,
        // for example, Sha256 into the DownloadUrl slot.
        return new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues {
                Name = "Runtime",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "PluginProfile",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "DownloadUrl",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "Sha256",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "ArchiveName",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "SignatureUrl",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "SigningKeyId",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "SigningCertificateBase64",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new JsonParameterInfoValues {
                Name = "SigningCertificateSha256",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null
            }
        };
    }

    /// <summary>
    /// The ??= runs the lookup only while the backing field is null. The first call goes through
    /// Options.GetTypeInfo and the cast, and later calls return the stored instance.
    /// </summary>
    public JsonTypeInfo<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand> RevokeFromInternalCaCommand => _RevokeFromInternalCaCommand ??= (JsonTypeInfo<ControlPlane.Core.Commands.RevokeFromInternalCaCommand>)Options.GetTypeInfo(typeof(ControlPlane.Core.Commands.RevokeFromInternalCaCommand));

    /// <summary>
    /// Builds the type info for RevokeFromInternalCaCommand. OriginatingResolver is set to this
    /// context on both branches, including when the converter lookup already produced the info.
    /// </summary>
    private JsonTypeInfo<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand> Create_RevokeFromInternalCaCommand(JsonSerializerOptions options)
    {
        // When the runtime-converter lookup succeeds, its type info is used as is. None of the
        // object metadata below is attached to it.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand>(options, out JsonTypeInfo<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand> objectInfo = new JsonObjectInfoValues<global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand>
            {
                // With ObjectCreator null, the object can only be created through the
                // parameterized creator. The argument slots are VaultKey, CaConfig, SerialNumber
                // and Reason (unboxed to Int32) for the constructor, then IdempotencyKey and
                // CorrelationId at slots 4 and 5, assigned as init properties right after
                // construction. These indexes must match RevokeFromInternalCaCommandCtorParamInit.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand((string)args[0]!, (string)args[1]!, (string)args[2]!, (System.Int32)args[3]!) { IdempotencyKey = (string)args[4]!, CorrelationId = (System.Guid?)args[5]! },
                PropertyMetadataInitializer = _ => RevokeFromInternalCaCommandPropInit(options),
                ConstructorParameterMetadataInitializer = RevokeFromInternalCaCommandCtorParamInit,
                SerializeHandler = RevokeFromInternalCaCommandSerializeHandler
            };

            // Turns the collected delegates and initializers into the JsonTypeInfo tied to these
            // options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling means the type sets no number-handling override of its own.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the resolver that produced the metadata, whichever branch
        // created jsonTypeInfo.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Builds the six property descriptors used for reading and writing by metadata. The setters
    /// all throw, so incoming values reach the object only through the constructor and init
    /// assignments in the creator.
    /// </summary>
    private static JsonPropertyInfo[] RevokeFromInternalCaCommandPropInit(JsonSerializerOptions options)
    {
        // The array length of 6 must equal the number of descriptors filled below, indexes 0 to 5.
        // Adding a property without resizing would throw IndexOutOfRangeException.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

        // VaultKey is a plain string property declared on the command itself. PropertyName gives
        // its JSON name, because JsonPropertyName is null.
        var info0 = new JsonPropertyInfoValues<System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand)obj).VaultKey,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "VaultKey",
            JsonPropertyName = null
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand)obj).CaConfig,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CaConfig",
            JsonPropertyName = null
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand)obj).SerialNumber,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SerialNumber",
            JsonPropertyName = null
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        // Reason is typed as Int32, so it is written and read as a JSON number rather than a
        // string.
        var info3 = new JsonPropertyInfoValues<System.Int32>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand)obj).Reason,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Reason",
            JsonPropertyName = null
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        // IdempotencyKey is declared on the base AgentCommand, so the getter casts to that type.
        // That cast also serves any derived command, and the same descriptor shape appears again
        // for ScanEndpointsCommand.
        var info4 = new JsonPropertyInfoValues<System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IdempotencyKey",
            JsonPropertyName = null
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        // CorrelationId is a nullable Guid. A missing correlation is kept as null rather than as
        // Guid.Empty.
        var info5 = new JsonPropertyInfoValues<System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CorrelationId",
            JsonPropertyName = null
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        return properties;
    }

    /// <summary>
    /// Fast path that writes the object straight to the writer in the same order as the property
    /// descriptors: VaultKey, CaConfig, SerialNumber, Reason, IdempotencyKey, CorrelationId.
    /// </summary>
    private void RevokeFromInternalCaCommandSerializeHandler(Utf8JsonWriter writer, global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand? value)
    {
        // A null command produces the JSON literal null instead of an object, and nothing further
        // is written.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_VaultKey, value.VaultKey);
        writer.WriteString(PropName_CaConfig, value.CaConfig);
        writer.WriteString(PropName_SerialNumber, value.SerialNumber);
        // WriteNumber emits the integer as written. A Reason of 4 appears as 4, not "4".
        writer.WriteNumber(PropName_Reason, value.Reason);
        writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
        // The property name is written first and the value is handed to the serializer with the
        // NullableGuid type info. A null CorrelationId then comes out as JSON null, and a set one
        // as a GUID string.
        writer.WritePropertyName(PropName_CorrelationId);
        JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Constructor-parameter table for RevokeFromInternalCaCommand. Positions 0 to 3 are true
    /// constructor arguments. Positions 4 and 5 are the slots the creator assigns to the inherited
    /// init properties.
    /// </summary>
    private static JsonParameterInfoValues[] RevokeFromInternalCaCommandCtorParamInit() =>
    [
        new()
        {
            // The four constructor entries set HasDefaultValue to false. The DefaultValue of 0 on
            // Reason therefore does not mark it as optional.
            Name = "VaultKey",
            ParameterType = typeof(System.String),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null
        },
        new()
        {
            Name = "CaConfig",
            ParameterType = typeof(System.String),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null
        },
        new()
        {
            Name = "SerialNumber",
            ParameterType = typeof(System.String),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null
        },
        new()
        {
            Name = "Reason",
            ParameterType = typeof(System.Int32),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = 0
        },
        new()
        {
            Name = "IdempotencyKey",
            ParameterType = typeof(System.String),
            Position = 4
        },
        new()
        {
            Name = "CorrelationId",
            ParameterType = typeof(System.Guid?),
            Position = 5
        }
    ];

    /// <summary>
    /// Same lazy cache as the revoke command. The first access resolves through Options, and the
    /// result is kept in _ScanEndpointsCommand.
    /// </summary>
    public JsonTypeInfo<global::ControlPlane.Core.Commands.ScanEndpointsCommand> ScanEndpointsCommand => _ScanEndpointsCommand ??= (JsonTypeInfo<ControlPlane.Core.Commands.ScanEndpointsCommand>)Options.GetTypeInfo(typeof(ControlPlane.Core.Commands.ScanEndpointsCommand));

    /// <summary>
    /// Builds ScanEndpointsCommand metadata with the same steps as the revoke command: try the
    /// runtime-converter path, otherwise assemble object info, then stamp this context as the
    /// resolver.
    /// </summary>
    private JsonTypeInfo<global::ControlPlane.Core.Commands.ScanEndpointsCommand> Create_ScanEndpointsCommand(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Commands.ScanEndpointsCommand>(options, out JsonTypeInfo<global::ControlPlane.Core.Commands.ScanEndpointsCommand>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::ControlPlane.Core.Commands.ScanEndpointsCommand> objectInfo = new JsonObjectInfoValues<global::ControlPlane.Core.Commands.ScanEndpointsCommand>
            {
                // Slot 0 holds the endpoint list, cast to IReadOnlyList of ScanTarget for the
                // constructor. Slots 1 and 2 are assigned to IdempotencyKey and CorrelationId
                // after construction, matching ScanEndpointsCommandCtorParamInit.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Commands.ScanEndpointsCommand((System.Collections.Generic.IReadOnlyList<ControlPlane.Core.Contracts.Models.ScanTarget>)args[0]!) { IdempotencyKey = (string)args[1]!, CorrelationId = (System.Guid?)args[2]! },
                PropertyMetadataInitializer = _ => ScanEndpointsCommandPropInit(options),
                ConstructorParameterMetadataInitializer = ScanEndpointsCommandCtorParamInit,
                SerializeHandler = ScanEndpointsCommandSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] ScanEndpointsCommandPropInit(JsonSerializerOptions options)
    {
        // Three descriptors: Endpoints at index 0, then the two inherited AgentCommand properties
        // at indexes 1 and 2.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

        // Endpoints is exposed as a read-only list of ScanTarget. Each element's shape comes from
        // the ScanTarget metadata, not from this descriptor.
        var info0 = new JsonPropertyInfoValues<System.Collections.Generic.IReadOnlyList<ControlPlane.Core.Contracts.Models.ScanTarget>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.ScanEndpointsCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.ScanEndpointsCommand)obj).Endpoints,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Endpoints",
            JsonPropertyName = null
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        // The base-class IdempotencyKey descriptor again, with the getter cast to AgentCommand as
        // in the revoke command.
        var info1 = new JsonPropertyInfoValues<System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IdempotencyKey",
            JsonPropertyName = null
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<System.Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
            Converter = null,
            Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CorrelationId",
            JsonPropertyName = null
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }

    /// <summary>
    /// Writes Endpoints, IdempotencyKey and CorrelationId in descriptor order. A null command
    /// becomes JSON null.
    /// </summary>
    private void ScanEndpointsCommandSerializeHandler(Utf8JsonWriter writer, global::ControlPlane.Core.Commands.ScanEndpointsCommand? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The name is written separately because the list's value is produced by its own handler,
        // not by a single writer call.
        writer.WritePropertyName(PropName_Endpoints);
        // Delegates the whole list, and each ScanTarget inside it, to the list serialize handler
        // for this context.
        IReadOnlyListScanTargetSerializeHandler(writer, value.Endpoints);
        writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
        writer.WritePropertyName(PropName_CorrelationId);
        // CorrelationId goes through NullableGuid, as in the revoke command, so null and set
        // values are both handled.
        JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Positions 0 to 2 here line up with args[0] to args[2] in the creator. Only Endpoints is a
    /// constructor argument, and it declares no default.
    /// </summary>
    private static JsonParameterInfoValues[] ScanEndpointsCommandCtorParamInit() =>
    [
        new()
        {
            Name = "Endpoints",
            ParameterType = typeof(System.Collections.Generic.IReadOnlyList<ControlPlane.Core.Contracts.Models.ScanTarget>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null
        },
        new()
        {
            Name = "IdempotencyKey",
            ParameterType = typeof(System.String),
            Position = 1
        },
        new()
        {
            Name = "CorrelationId",
            ParameterType = typeof(System.Guid?),
            Position = 2
        }
    ];

    /// <summary>
    /// Lazily caches SetTransportCommand type info in _SetTransportCommand after the first Options
    /// lookup.
    /// </summary>
    public JsonTypeInfo<global::ControlPlane.Core.Commands.SetTransportCommand> SetTransportCommand => _SetTransportCommand ??= (JsonTypeInfo<ControlPlane.Core.Commands.SetTransportCommand>)Options.GetTypeInfo(typeof(ControlPlane.Core.Commands.SetTransportCommand));

    /// <summary>
    /// Builds SetTransportCommand metadata the same way: use the runtime-converter result when
    /// there is one, otherwise build object info, and in both cases set OriginatingResolver to this
    /// context.
    /// </summary>
    private JsonTypeInfo<global::ControlPlane.Core.Commands.SetTransportCommand> Create_SetTransportCommand(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Commands.SetTransportCommand>(options, out JsonTypeInfo<global::ControlPlane.Core.Commands.SetTransportCommand>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::ControlPlane.Core.Commands.SetTransportCommand> objectInfo = new JsonObjectInfoValues<global::ControlPlane.Core.Commands.SetTransportCommand>
            {
                // Slot 0 is a string, and slots 1 and 2 are a nullable AgentRelayTarget and a
                // nullable list of AgentRelayTarget, all passed to the constructor. Slots 3 and 4
                // are assigned to IdempotencyKey and CorrelationId, so the parameter table must
                // list five positions in this order.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Commands.SetTransportCommand((System.String)args[0]!, (AgentRelayTarget?)args[1]!, (System.Collections.Generic.IReadOnlyList<AgentRelayTarget>?)args[2]!) { IdempotencyKey = (System.String)args[3]!, CorrelationId = (System.Nullable<System.Guid>)args[4]! },
                PropertyMetadataInitializer = _ => SetTransportCommandPropInit(options),
                ConstructorParameterMetadataInitializer = SetTransportCommandCtorParamInit,
                SerializeHandler = SetTransportCommandSerializeHandler
            };

            // Combines the options with the object info into the final JsonTypeInfo, leaving
            // NumberHandling unset at the type level.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks this context as the producer of the metadata, whichever branch supplied
        // jsonTypeInfo.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
