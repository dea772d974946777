/*
 * Snapshot of one catalog node and its source. Capture returns null when either id is unmatched,
 * and ForState returns this only to a lease owner in state "connected".
 */
namespace FenneVio.Contracts;
public sealed record ActiveConnectionView(string SourceId,string NodeId,string Name,string Protocol,string Details,string SourceName){
 public static ActiveConnectionView? Capture(CatalogView catalog,string sourceId,string nodeId){var source=catalog.Sources.FirstOrDefault(s=>s.Id==sourceId);var node=source?.Nodes.FirstOrDefault(n=>n.Id==nodeId);return source is not null&&node is not null?new(source.Id,node.Id,node.Name,node.Protocol,node.Details,source.Title):null;}
 public ActiveConnectionView? ForState(string state,bool ownsLease) => ownsLease && state=="connected"?this:null;
 public override string ToString()=>"Active connection [redacted]"; }
