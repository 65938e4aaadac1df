/*
 * Builds a Validator<Person> from named rules and checks which property and validator pairs fail,
 * and with what messages. NewValidator attaches several rules to one property by name. Other tests
 * cover custom messages, inclusive bounds, null handling, refusal of unknown rule models and of
 * wrong model types, and rules built through attributes.
 */
using Meltelix.Core.Infrastructure.Exceptions;
using Meltelix.Core.Infrastructure.Validators;
using Meltelix.Core.Infrastructure.Validators.AttributeValidators;
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;

namespace Meltelix.Core.Infrastructure.Tests;

public class ValidationTests
{
    public class Person
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Zip { get; set; }
        public string Email { get; set; }
        public int Age { get; set; }
        public string Nickname { get; set; }
        public string Phone { get; set; }
    }

    private static Validator<Person> NewValidator()
    {
        var validator = new Validator<Person>();
        validator.AddRule("Name", new Required());
        validator.AddRule("Name", new AlphabetWithSpace());
        validator.AddRule("Name", new MinLength { Limit = 3 });
        validator.AddRule("Name", new MaxLength { Limit = 10 });
        validator.AddRule("Code", new AlphaNumeric());
        validator.AddRule("Code", new Length { Min = 2, Max = 4 });
        validator.AddRule("Zip", new LengthMustBeEither { Values = new[] { 5, 9 } });
        validator.AddRule("Email", new Email());
        // Min and Max take their limits as text.
        validator.AddRule("Age", new Min { Limit = "18" });
        validator.AddRule("Age", new Max { Limit = "65" });
        // NullValue accepts only null; an empty string fails it.
        validator.AddRule("Nickname", new NullValue());
        validator.AddRule("Phone", new Pattern { Match = @"^\d{3}-\d{4}$" });
        return validator;
    }

    [Fact]
    public void ValidModelHasNoFailures()
    {
        var person = new Person { Name = "Mary Ann", Code = "A1", Zip = "12345", Email = "mary@example.com", Age = 30, Phone = "555-1234" };

        var result = NewValidator().Validate(person);

        Assert.True(result.IsValid);
    }

    [Fact]
    public void EveryBrokenRuleIsReported()
    {
        // Each property breaks exactly one rule: "Al2" passes MinLength but fails
        // AlphabetWithSpace for its digit, and 70 passes Min but fails Max.
        var person = new Person { Name = "Al2", Code = "A-1", Zip = "1234", Email = "mary.example.com", Age = 70, Nickname = "", Phone = "5551234" };

        var result = NewValidator().Validate(person);

        var failed = result.ValidationErrors.Select(error => (error.PropertyName, error.Validator)).ToList();
        Assert.Contains(("Name", "AlphabetWithSpace"), failed);
        Assert.Contains(("Code", "AlphaNumeric"), failed);
        Assert.Contains(("Zip", "LengthMustBeEither"), failed);
        Assert.Contains(("Email", "Email"), failed);
        Assert.Contains(("Age", "Max"), failed);
        Assert.Contains(("Nickname", "NullValue"), failed);
        Assert.Contains(("Phone", "Pattern"), failed);
        Assert.DoesNotContain(("Age", "Min"), failed);
        Assert.Contains(result.ValidationErrors, error => error.ErrorMessage == "Zip has invalid length. Length must be 5 or 9");
        // Extra text after a valid address fails, so the whole value must match.
        Assert.Contains(NewValidator().Validate(new Person { Email = "mary@example.com and more" }).ValidationErrors,
            error => error.Validator == "Email");
    }

    [Fact]
    public void BoundsAndBlankValues()
    {
        var validator = new Validator<Person>();
        validator.AddRule("Name", new MinLength { Limit = 3 }, "too short");
        validator.AddRule("Age", new Min { Limit = "18" });
        validator.AddRule("Phone", new Pattern { Match = @"^\d+$" });

        // Phone is null and adds no error, so Pattern skips null values.
        var result = validator.Validate(new Person { Name = "Al", Age = 17, Phone = null });

        // The custom message replaces the default; sorting by length fixes the order.
        Assert.Equal(new[] { "too short", "Age has invalid value. Value must be a number greater than or equal to 18" },
            result.ValidationErrors.Select(error => error.ErrorMessage).OrderBy(m => m.Length).ToArray());
        // 3 characters and age 18 pass, so both limits are inclusive.
        Assert.True(validator.Validate(new Person { Name = "Ali", Age = 18 }).IsValid);
        // Null Code and Zip fail the length rules while AlphaNumeric and NullValue accept null.
        Assert.Equal(new[] { ("Code", "Length"), ("Zip", "LengthMustBeEither") },
            NewValidator().Validate(new Person { Name = "Mary", Email = "mary@example.com", Age = 30, Phone = "555-1234" })
                .ValidationErrors.Select(error => (error.PropertyName, error.Validator)).OrderBy(e => e.PropertyName).ToArray());
    }

    [Fact]
    public void UnknownModelAndWrongTypeAreRefused()
    {
        var validator = new Validator<Person>();

        // A rule model with no matching validator is rejected when it is added.
        Assert.Throws<NotFoundException>(() => validator.AddRule("Name", new UnknownRule()));
        // A model of the wrong type is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => validator.Validate("not a person"));
    }

    [Fact]
    public void AttributeValidatorsBuildRules()
    {
        var validator = new Validator<Person>();
        validator.AddRule(new LengthAttribute(4, 2).GetRuleValidator("Code"));
        // The second argument replaces the default error message.
        validator.AddRule(new RequiredAttribute().GetRuleValidator("Name", "name please"));

        var result = validator.Validate(new Person { Code = "ABCDE" });

        Assert.Equal(new[] { ("Code", "Length"), ("Name", "Required") },
            result.ValidationErrors.Select(error => (error.PropertyName, error.Validator)).OrderBy(e => e.PropertyName).ToArray());
        Assert.Contains(result.ValidationErrors, error => error.ErrorMessage == "name please");
    }

    public class UnknownRule : ValidatorModel
    {
    }
}
