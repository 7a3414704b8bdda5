using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Dtos;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using ZatcaPhase2.Core;

namespace RetailPOS.Infrastructure.Services.Reports;
