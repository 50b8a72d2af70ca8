"""Telephony Voice Studio's Irodori worker, run by IrodoriClient with the environment's Python.

python -u IrodoriWorker.py <root> <parentProcessId>, in <root>. Each request is one JSON line on
stdin with an "id" and either "prepare": true or "text", "speaker" and "style". Each answer echoes
the id: any number of {"status"} lines, then {"error"} or the final line, {"ready": true} for
prepare and {"wav": <base64 WAV>} for a text. Nothing else may reach stdout.
"""
import base64
import json
import os
import sys
import tempfile
import threading
import time
import traceback

# The speaking instruction for each style; "standard" gives none.
STYLE_CAPTIONS = {
    "standard": None,
    "polite": "丁寧で落ち着いた口調で話してください。",
    "bright": "明るくはきはきとした口調で話してください。",
    "calm": "穏やかでゆっくりとした口調で話してください。",
}

runtime_module = None
runtime = None


def parent_alive(pid):
    if os.name == "nt":
        import ctypes
        kernel32 = ctypes.windll.kernel32
        handle = kernel32.OpenProcess(0x00100000, False, pid)  # SYNCHRONIZE
        if not handle:
            return False
        try:
            return kernel32.WaitForSingleObject(handle, 0) == 0x102  # WAIT_TIMEOUT: still running
        finally:
            kernel32.CloseHandle(handle)
    try:
        os.kill(pid, 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        pass
    return True


def watch_parent(pid):
    while parent_alive(pid):
        time.sleep(2)
    os._exit(0)


def use_local_tokenizer(folder):
    """The checkpoint names its tokenizer by hub id; the program ships it in this folder instead."""
    os.environ["HF_HUB_OFFLINE"] = "1"
    os.environ["TRANSFORMERS_OFFLINE"] = "1"
    try:
        import transformers
    except ImportError:
        return
    load = transformers.AutoTokenizer.from_pretrained

    def from_local(*_args, **kwargs):
        kwargs.pop("pretrained_model_name_or_path", None)
        return load(folder, **kwargs)

    transformers.AutoTokenizer.from_pretrained = from_local


def model_device():
    try:
        import torch
    except ImportError:
        return "cpu"
    return "cuda" if torch.cuda.is_available() else "cpu"


def load_runtime(root, report):
    global runtime_module, runtime
    if runtime is not None:
        return
    report("モデルを読み込んでいます…")
    models = os.path.join(root, "Irodori-models")
    sys.path.insert(0, os.path.join(root, "Irodori-TTS"))
    use_local_tokenizer(os.path.join(models, "model", "tokenizer"))
    from irodori_tts import inference_runtime
    key = inference_runtime.RuntimeKey(
        checkpoint=os.path.join(models, "model", "model.safetensors"),
        model_device=model_device(),
        codec_repo=os.path.join(models, "codec", "weights.pth"))
    runtime = inference_runtime.InferenceRuntime.from_key(key)
    runtime_module = inference_runtime


def synthesize(root, text, speaker, style, report):
    load_runtime(root, report)
    if style not in STYLE_CAPTIONS:
        raise ValueError("unknown style: " + style)
    report("音声を生成しています…")
    request = runtime_module.SamplingRequest(
        text=text, ref_wav=os.path.join(root, "voices", speaker + ".wav"), caption=STYLE_CAPTIONS[style], seconds=30.0)
    result = runtime.synthesize(request, log_fn=lambda message: report(str(message)))
    handle, path = tempfile.mkstemp(suffix=".wav")
    os.close(handle)
    try:
        runtime_module.save_wav(path, result.audio, result.sample_rate)
        with open(path, "rb") as file:
            return base64.b64encode(file.read()).decode("ascii")
    finally:
        os.remove(path)


def main():
    root, parent_id = os.path.abspath(sys.argv[1]), int(sys.argv[2])
    # The protocol keeps its own copy of stdout. Whatever else writes to stdout, Python code or
    # native libraries, goes to stderr, which the client keeps for its error messages.
    protocol = os.fdopen(os.dup(1), "w", encoding="utf-8", newline="\n")
    os.dup2(2, 1)
    sys.stdout = sys.stderr
    sys.stdin.reconfigure(encoding="utf-8")
    threading.Thread(target=watch_parent, args=(parent_id,), daemon=True).start()

    def send(request_id, **fields):
        protocol.write(json.dumps({"id": request_id, **fields}, ensure_ascii=False) + "\n")
        protocol.flush()

    for line in sys.stdin:
        if not line.strip():
            continue
        request = json.loads(line)
        request_id = request.get("id")
        report = lambda status: send(request_id, status=status)
        try:
            if request.get("prepare"):
                load_runtime(root, report)
                send(request_id, ready=True)
            else:
                send(request_id, wav=synthesize(root, request["text"], request["speaker"], request.get("style", "standard"), report))
        except Exception as error:
            traceback.print_exc()
            send(request_id, error=f"{type(error).__name__}: {error}")


if __name__ == "__main__":
    main()
