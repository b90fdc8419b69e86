/*
 * Holds the state of one channel function call: its value type, an argument array sized to the
 * argument expressions, and a current result that raises ResultUpdated whenever it changes, with
 * static helpers that build good or failed results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Galvotra.Tags;

namespace Galvotra.Channels
{
    public class ChannelFuncCtx : INotifyPropertyChanged
    {
        public event EventHandler<ChannelFuncCalcResultEventArgs> ResultUpdated;

        /// <summary>
        /// One slot per argument expression; the constructor only sets the length, so every slot
        /// starts as null.
        /// </summary>
        public object[] Arguments { get; }
        public TagValueType ValueType { get; }

        /// <summary>
        /// Starts as a Bad result, so reading Result before any calculation gives a failure rather
        /// than null.
        /// </summary>
        private ChannelCalcResult result = ChannelCalcResult.Bad("вычисление не было произведено");
        public ChannelCalcResult Result
        {
            get { return result; }
            set
            {
                // Assigning a result equal under ChannelCalcResult's == changes nothing and raises
                // no event.
                if (value == result) return;
                result = value;
                ResultUpdated?.Invoke(this, new ChannelFuncCalcResultEventArgs(value));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ChannelFuncCtx(TagValueType valueType, IEnumerable<IChannelExpression> args)
        {
            ValueType = valueType;
            Arguments = new object[args.Count()];
        }

        internal static ChannelCalcResult Fail(string error, TagStatus tagQuality)
        {
            return new ChannelCalcResult(null, error, tagQuality);
        }
        internal static ChannelCalcResult Fail(string error)
        {
            return Fail(error, TagStatus.Bad);
        }
        /// <summary>
        /// For example, FailNullArg(2) gives a Bad result whose message names argument 2.
        /// </summary>
        internal static ChannelCalcResult FailNullArg(int argNum) => Fail($"аргумент №{argNum} пустой");

        internal static ChannelCalcResult Success<ArgT>(ArgT v)
        {
            // A success always carries an empty error string and Good status.
            return new ChannelCalcResult(v, "", TagStatus.Good);
        }
    }
}
