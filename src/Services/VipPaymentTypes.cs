/*
 * Declares a coupon record of an id and a decimal amount, and a payment exception carrying a
 * string code.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace welvatia.Services;

public sealed record VipCouponInfo(string Id, decimal Amount);

/// <summary>
/// Catch blocks for InvalidOperationException also catch this exception.
/// </summary>
public sealed class VipPaymentException : InvalidOperationException
{
    public VipPaymentException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
