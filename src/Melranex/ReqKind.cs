/*
 * Enumerates four request kinds: Main, Block, Choose and YesNo.
 */
namespace Melranex
{
    public enum ReqKind { Main, Block, Choose, YesNo }
}
