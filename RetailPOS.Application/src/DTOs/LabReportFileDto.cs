/*
 * Record holding a file name, PDF bytes and separate per-page byte arrays.
 */
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

public record LabReportFileDto(
    string FileName,
    byte[] Pdf,
    IReadOnlyList<byte[]> Pages);
