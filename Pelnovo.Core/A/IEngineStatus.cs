/*
 * Exposes one readiness flag that callers can test before using the engine.
 */
namespace A;

/// <summary>引擎是否就绪（模型与运行库都在）。</summary>
public interface IEngineStatus
{
    bool IsAvailable { get; }
}
