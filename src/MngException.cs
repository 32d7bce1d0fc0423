/*
 * The one error type of the codec: every failure to read or write an MNG carries its reason here.
 */
using System;

namespace DalraTec.Mng;

// Callers catch this alone and show its Message.
public sealed class MngException(string message) : Exception(message);
