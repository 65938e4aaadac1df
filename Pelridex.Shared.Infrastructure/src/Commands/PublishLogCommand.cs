/*
 * Declares an empty command type with no fields or members.
 */
namespace Pelridex.Shared.Infrastructure.Commands;

public class PublishLogCommand
{ } 
