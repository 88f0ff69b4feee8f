/*
 * Gives models a list of validation messages and works out validity from the Error-level ones;
 * ValidationMessage is a message tied to a property name that cannot be changed after
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace Synotec.Mobile.Models
{
    public abstract class ModelBase
    {
        public ModelBase()
        {
            Messages = new List<ValidationMessage>();
        }

        [BsonIgnore]
        public List<ValidationMessage> Messages { get; private set; }

        /// <summary>
        /// Only Error-level messages count; messages at any other level leave the model valid.
        /// </summary>
        [BsonIgnore]
        public bool IsValid => !Messages.Any(m => m.Level == ValidationLevel.Error);

        public string GetAllErrors()
        {
            // Joins error messages with newlines and trims the trailing one; for example, errors
            // "A" and "B" give "A\nB", and no errors give an empty string.
            var text = string.Empty;
            foreach (var m in Messages.Where(m => m.Level == ValidationLevel.Error))
                text += m.Message + "\n";

            return text.Trim();
        }

        public bool IsPropertyValid(string propertyName)
        {
            // True when no Error-level message names this property; names are compared exactly.
            return Messages.Count(m => m.PropertyName == propertyName && m.Level == ValidationLevel.Error) == 0;
        }
    }

    public class ValidationMessage
    {
        /// <summary>
        /// The two-argument form sets the level to Error.
        /// </summary>
        public ValidationMessage(string propertyName, string message)
            : this(propertyName, message, ValidationLevel.Error)
        {
        }

        public ValidationMessage(string propertyName, string message, ValidationLevel level)
        {
            PropertyName = propertyName;
            Message = message;
            Level = level;
        }

        public string PropertyName { get; private set; }
        public string Message { get; private set; }
        public ValidationLevel Level { get; private set; }
    }
}
