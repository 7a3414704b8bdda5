/*
 * Carries an image's raw bytes, its MIME type and a document type as one immutable request.
 */
namespace RetailPOS.Application.DTOs;

public record ExtractDocumentRequestDto(byte[] ImageBytes, string MimeType, string DocumentType);
