/*
 * Describes one built-in dictionary pack with its count of entries.
 */
namespace SelriLio.Services;

public record DictionaryPack(
    string Id,
    string Name,
    string Description,
    string Icon,
    int EntryCount);
