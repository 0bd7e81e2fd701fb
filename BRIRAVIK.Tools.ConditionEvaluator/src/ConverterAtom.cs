/*
 * Treats a word that names a type in the System namespace, matched without regard to case (for
 * example "int32"), as a precedence-1 operator whose action asks the interpreter to convert to
 * that type.
 */
using System;

namespace BRIRAVIK.Tools.ConditionEvaluator
{
    public class ConverterAtom : OperatorAtom
    {
        public ConverterAtom(TokenCollection tokens, ConditionInterpreter interpreter)
        {
            Value = "System." + tokens.Current().Text;
            Precedence = 1;
            var type = Type.GetType(Value, true, true);
            Action = () => interpreter.ConvertTo(type);
        }
        public static bool IsConverter(string text)
        {
            try
            {
                var typeName = "System." +  text;
                // Resolution here returns false rather than throwing, while the constructor
                // resolves the same name with throwOnError set.
                var type = Type.GetType(typeName, false, true);
                if (type == null) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
