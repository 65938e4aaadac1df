/*
 * Base of all rule settings models, carrying an error message; GetAll lists every type in its
 * assembly that is assignable to it, ValidatorModel included.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class ValidatorModel
{
    public string ErrorMessage { get; set; }

    public static List<Type> GetAll()
    {
        return typeof(ValidatorModel).Assembly.GetTypes().Where(w => typeof(ValidatorModel).IsAssignableFrom(w)).ToList();
    }
}
