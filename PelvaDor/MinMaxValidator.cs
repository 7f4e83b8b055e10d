/*
 * Checks that an input parses as a decimal, that it stays on the right side of a paired
 * validator's last accepted value, and, unless allowed, that it is not negative. Two instances
 * link through OtherValidator, one with IsMax set, so a minimum stays at or below a maximum.
 * CurrentValue changes only when every check passes, so the partner compares against the last
 * valid entry.
 */
using System;
using System.Windows.Controls;
using System.Globalization;

namespace PelvaDor
{
    public class MinMaxValidator : ValidationRule
    {
        public decimal? CurrentValue { get; set; }
        public MinMaxValidator OtherValidator { get; set; }
        public bool IsMax { get; set; }
        public bool CanBeNegative { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            decimal outValue;
            try
            {
                // A null value throws inside ToString and is reported as not a number.
                outValue = decimal.Parse(value.ToString());
            }
            catch (Exception)
            {
                return new ValidationResult(false, "Value is not a number");
            }

            // The bound check is skipped when there is no partner or the partner has not yet
            // accepted a value.
            if (OtherValidator != null)
                if (OtherValidator.CurrentValue != null)
                {
                    if (IsMax)
                    {
                        // Equal values pass: a minimum of 5 allows a maximum of 5.
                        if (outValue < OtherValidator.CurrentValue.Value)
                            return new ValidationResult(false, "Value must be larger than the minimum");
                    }
                    if (!IsMax)
                    {
                        if (outValue > OtherValidator.CurrentValue.Value)
                            return new ValidationResult(false, "Value must be less than the maximum");
                    }
                }

            if (!CanBeNegative && outValue < 0)
                return new ValidationResult(false, "Value cannot be negative");

            CurrentValue = outValue;
            return new ValidationResult(true, null);
        }
    }
}
