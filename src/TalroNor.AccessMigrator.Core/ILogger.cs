/*
 * Takes one progress message at a time; MainForm implements it by appending to its log box.
 */
namespace TalroNor.AccessMigrator.Core;

public interface ILogger
{
	void Info(string message);
}
