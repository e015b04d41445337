/*
 * One pool preview row; State starts as "Not reviewed" and is written through the base Set helper.
 */
using BraroRia.Core;

namespace BraroRia;
public sealed class PoolPreviewRow : Observable{public string Ip{get;init;}="";public string Url{get;set;}="";public string Worker{get;set;}="";string state="Not reviewed";public string State{get=>state;set=>Set(ref state,value);}}
