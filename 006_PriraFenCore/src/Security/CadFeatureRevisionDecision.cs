/*
 * Verdict on an incoming CAD feature revision: accept it, or reject it as a rollback or a
 * conflict.
 */
namespace PriraFen.Core.Security;

public enum CadFeatureRevisionDecision
{
  Accept = 0,
  RejectRollback = 1,
  RejectConflict = 2,
}
