/*
 * Uses Json.NET serialization as a validation pass. For each simple-typed property that has
 * validators registered under its name, the property's ShouldSerialize hook reads the instance's
 * value, runs those validators and records failures in ValidationResult. The hook always returns
 * false, so a validated property is never written to the output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace Meltelix.Core.Infrastructure.Validators
{
    internal class AllPropertySerializationContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Collects errors across every object serialized with this resolver; nothing here clears
        /// it between runs.
        /// </summary>
        public ValidationResult ValidationResult { get; } = new ValidationResult();

        private readonly IDictionary<string, List<IRuleValidator>> _propertyRuleValidators;

        public AllPropertySerializationContractResolver(IDictionary<string, List<IRuleValidator>> propertyRuleValidators)
        {
            _propertyRuleValidators = propertyRuleValidators;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            var prop = member as PropertyInfo;
            if (prop != null && prop.PropertyType.IsSimpleType())
            {
                List<IRuleValidator> ruleValidators;
                // Properties with no registered rules keep the default serialization behaviour.
                if (!_propertyRuleValidators.TryGetValue(prop.Name, out ruleValidators))
                {
                    return property;
                }

                property.ShouldSerialize = instance =>
                {
                    // Looks the property up by name on the runtime type of the instance being
                    // serialized.
                    var propertyValue = instance.GetType().GetProperty(prop.Name).GetValue(instance, null);

                    foreach (var ruleValidator in ruleValidators)
                    {
                        var validationResult = ruleValidator.Validate(propertyValue);
                        if (!validationResult.IsValid)
                        {
                            ValidationResult.ValidationErrors.Add(validationResult.Error);
                            // Stops at the first failing rule, so each property adds at most one
                            // error per pass.
                            break;
                        }
                    }

                    return false;
                };
            }

            return property;
        }
    }
}
