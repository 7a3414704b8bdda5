/*
 * Lists four statuses a migration row can carry: Ready, Warning, Skip, Error.
 */
namespace RetailPOS.Application.DTOs;

public enum MigrationRowStatus { Ready, Warning, Skip, Error }
