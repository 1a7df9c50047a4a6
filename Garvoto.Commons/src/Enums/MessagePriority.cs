/*
 * Message priority levels; the only one defined marks important messages.
 */
namespace Garvoto.Commons.Enums
{
    public enum MessagePriority { MsgImportant }
}
