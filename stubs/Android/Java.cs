// Stand-in for Mono.Android's Java.Lang types: plain .NET objects with no Java VM behind them.
namespace Java.Lang
{
    public class Object
    {
    }

    public interface ICharSequence
    {
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
