/*
 * Declares an empty command type holding no data or behaviour.
 */
namespace Pelridex.Shared.Infrastructure.Commands;

public class RestartAppCommand
{ }
