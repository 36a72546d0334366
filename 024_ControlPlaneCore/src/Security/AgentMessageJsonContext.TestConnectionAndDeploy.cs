#pragma warning disable CS0436 // Suppress collision with types defined in ControlPlane.Core

namespace ControlPlane.Core.Security {
    internal partial class AgentMessageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TestTargetConnectionCommandPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.TestTargetConnectionCommand)obj).TargetType,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TargetType",
                JsonPropertyName = null,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.TestTargetConnectionCommand)obj).SiteName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SiteName",
                JsonPropertyName = null,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.TestTargetConnectionCommand)obj).Hostname,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hostname",
                JsonPropertyName = null,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.TestTargetConnectionCommand)obj).Port,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Port",
                JsonPropertyName = null,
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ControlPlane.Core.Contracts.Models.SiteDeployOptions?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.TestTargetConnectionCommand)obj).Site,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Site",
                JsonPropertyName = null,
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ControlPlane.Core.Contracts.Models.SiteDeployOptions?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).IdempotencyKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IdempotencyKey",
                JsonPropertyName = null,
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Commands.AgentCommand),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Commands.AgentCommand)obj).CorrelationId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CorrelationId",
                JsonPropertyName = null,
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info6);

            return properties;
        }

        private void TestTargetConnectionCommandSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ControlPlane.Core.Commands.TestTargetConnectionCommand? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_TargetType, value.TargetType);
            writer.WriteString(PropName_SiteName, value.SiteName);
            writer.WriteString(PropName_Hostname, value.Hostname);
            writer.WriteNumber(PropName_Port, value.Port);
            if (value.Site != null)
            {
                writer.WritePropertyName(PropName_Site);
                SiteDeployOptionsSerializeHandler(writer, value.Site);
            }

            writer.WriteString(PropName_IdempotencyKey, value.IdempotencyKey);
            writer.WritePropertyName(PropName_CorrelationId);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CorrelationId, NullableGuid);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TestTargetConnectionCommandCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "TargetType",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "SiteName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "Hostname",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = "",
            },
            new()
            {
                Name = "Port",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = 443,
            },
            new()
            {
                Name = "Site",
                ParameterType = typeof(global::ControlPlane.Core.Contracts.Models.SiteDeployOptions),
                Position = 4,
            },
            new()
            {
                Name = "IdempotencyKey",
                ParameterType = typeof(string),
                Position = 5,
            },
            new()
            {
                Name = "CorrelationId",
                ParameterType = typeof(global::System.Guid?),
                Position = 6,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.CertificateMaterial> CertificateMaterial
        {
            get => _CertificateMaterial ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.CertificateMaterial>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Contracts.Models.CertificateMaterial));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.CertificateMaterial> Create_CertificateMaterial(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Contracts.Models.CertificateMaterial>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.CertificateMaterial> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ControlPlane.Core.Contracts.Models.CertificateMaterial>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Contracts.Models.CertificateMaterial((string)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => CertificateMaterialPropInit(options),
                    ConstructorParameterMetadataInitializer = CertificateMaterialCtorParamInit,
                    SerializeHandler = CertificateMaterialSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ControlPlane.Core.Contracts.Models.CertificateMaterial>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CertificateMaterialPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.CertificateMaterial),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.CertificateMaterial)obj).CertificatePem,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CertificatePem",
                JsonPropertyName = null,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.CertificateMaterial),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.CertificateMaterial)obj).ChainPem,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ChainPem",
                JsonPropertyName = null,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.CertificateMaterial),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.CertificateMaterial)obj).PrivateKeyLocationRef,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PrivateKeyLocationRef",
                JsonPropertyName = null,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void CertificateMaterialSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ControlPlane.Core.Contracts.Models.CertificateMaterial? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_CertificatePem, value.CertificatePem);
            writer.WriteString(PropName_ChainPem, value.ChainPem);
            writer.WriteString(PropName_PrivateKeyLocationRef, value.PrivateKeyLocationRef);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CertificateMaterialCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CertificatePem",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "ChainPem",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "PrivateKeyLocationRef",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.DeployEndpoint> DeployEndpoint
        {
            get => _DeployEndpoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.DeployEndpoint>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Contracts.Models.DeployEndpoint));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.DeployEndpoint> Create_DeployEndpoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ControlPlane.Core.Contracts.Models.DeployEndpoint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.DeployEndpoint> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ControlPlane.Core.Contracts.Models.DeployEndpoint>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ControlPlane.Core.Contracts.Models.DeployEndpoint((string)args[0], (string)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => DeployEndpointPropInit(options),
                    ConstructorParameterMetadataInitializer = DeployEndpointCtorParamInit,
                    SerializeHandler = DeployEndpointSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ControlPlane.Core.Contracts.Models.DeployEndpoint>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DeployEndpointPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.DeployEndpoint),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.DeployEndpoint)obj).SiteName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SiteName",
                JsonPropertyName = null,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.DeployEndpoint),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.DeployEndpoint)obj).Hostname,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hostname",
                JsonPropertyName = null,
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ControlPlane.Core.Contracts.Models.DeployEndpoint),
                Converter = null,
                Getter = static obj => ((global::ControlPlane.Core.Contracts.Models.DeployEndpoint)obj).Port,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Port",
                JsonPropertyName = null,
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            return properties;
        }

        private void DeployEndpointSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ControlPlane.Core.Contracts.Models.DeployEndpoint? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_SiteName, value.SiteName);
            writer.WriteString(PropName_Hostname, value.Hostname);
            writer.WriteNumber(PropName_Port, value.Port);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DeployEndpointCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "SiteName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "Hostname",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new()
            {
                Name = "Port",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = 0,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.ExpectedCertificate> ExpectedCertificate
        {
            get => _ExpectedCertificate ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ControlPlane.Core.Contracts.Models.ExpectedCertificate>)Options.GetTypeInfo(typeof(global::ControlPlane.Core.Contracts.Models.ExpectedCertificate));
        }
    }
}
#pragma warning restore CS0436
