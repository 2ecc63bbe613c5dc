/*
 * Forces string scalars that contain a newline, or that would otherwise be single-quoted, into
 * YAML literal block style, then hands the event on to the next emitter in the chain.
 */
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.EventEmitters;

namespace QopsModule.Helpers.Serialization;

internal class LiteralMultilineEventEmitter : ChainedEventEmitter
{
	public LiteralMultilineEventEmitter(IEventEmitter nextEmitter)
		: base(nextEmitter)
	{
	}

	public override void Emit(ScalarEventInfo eventInfo, IEmitter emitter)
	{
		if (eventInfo.Source.Type == typeof(string) && ((eventInfo.Source.Value is string text && text.Contains('\n')) || eventInfo.Style == ScalarStyle.SingleQuoted))
		{
			eventInfo.Style = ScalarStyle.Literal;
		}
		base.Emit(eventInfo, emitter);
	}
}
