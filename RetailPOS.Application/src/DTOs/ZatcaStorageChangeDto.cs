/*
 * Describes the result of a storage change: the folder, the number of files copied, and a
 * used-existing flag.
 */
namespace RetailPOS.Application.DTOs;

public record ZatcaStorageChangeDto(
    string Folder,
    int    FilesCopied,
    bool   UsedExisting);
