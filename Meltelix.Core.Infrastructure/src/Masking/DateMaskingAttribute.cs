using System;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class DateMaskingAttribute : MaskingAttribute
	{
		private readonly string _targetProperty;

		public DateMaskingAttribute(string targetProperty = null)
		{
			_targetProperty = targetProperty;
		}

		public override string Mask<T>(T value)
		{
			// Null passes the type check, fails the parse and gives null.
			if (value != null && value.GetType() != typeof(DateTime) && value.GetType() != typeof(DateTime?))
				throw new NotSupportedException("Value must be DateTime type for date masking");

			// The value goes through a culture-dependent string round trip.
			var dateText = DateTime.TryParse(Convert.ToString(value), out var date)
				? date.ToShortDateString()
				: null;

			if (string.IsNullOrWhiteSpace(dateText))
				return dateText;

			return Mask(dateText, 0);
		}
	}
}
