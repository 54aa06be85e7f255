# Tiny M2M100 test model, in the layout the worker reads (ArquivosModeloM2M100.Validar):
# sentencepiece.bpe.model (BPE trained on the sentences below), vocab.json (<s>=0, <pad>=1, </s>=2,
# <unk>=3, then the pieces), added_tokens.json (__en__, __pt__ after the pieces), encoder_model.onnx
# (last_hidden_state = one-hot of each input id) and decoder_model.onnx (logits = encoder state cut
# to the length of its own input_ids), so greedy decoding returns the source pieces.
# Rerun from anywhere with Debian's python3-onnx and python3-sentencepiece:
#   /usr/bin/python3 tests/RalveLix.Tests/Dados/ModeloM2M100Minimo/gerar_modelo.py
import io
import json
import os

import numpy as np
import sentencepiece as spm
from onnx import TensorProto, checker, helper, numpy_helper, save

pasta = os.path.dirname(os.path.abspath(__file__))
frases = [
    "Bom dia, mundo.", "Boa noite a todos.", "Obrigado pela presença.", "A paz esteja com você.",
    "Vamos cantar juntos.", "Good morning, world.", "Good night to everyone.",
    "Thank you for coming.", "Peace be with you.", "Let us sing together.",
]

modelo = io.BytesIO()
spm.SentencePieceTrainer.train(
    sentence_iterator=iter(frases), model_writer=modelo, model_type="bpe", vocab_size=64,
    hard_vocab_limit=False, character_coverage=1.0, normalization_rule_name="identity",
    num_threads=1, minloglevel=2)
with open(os.path.join(pasta, "sentencepiece.bpe.model"), "wb") as arquivo:
    arquivo.write(modelo.getvalue())

processador = spm.SentencePieceProcessor(model_proto=modelo.getvalue())
pecas = [processador.id_to_piece(i) for i in range(processador.get_piece_size())
         if not (processador.is_control(i) or processador.is_unknown(i))]
vocabulario = {"<s>": 0, "<pad>": 1, "</s>": 2, "<unk>": 3}
vocabulario.update({peca: 4 + i for i, peca in enumerate(pecas)})
tamanho = len(vocabulario) + 2
with open(os.path.join(pasta, "vocab.json"), "w", encoding="utf-8") as arquivo:
    json.dump(vocabulario, arquivo, ensure_ascii=False, indent=1)
with open(os.path.join(pasta, "added_tokens.json"), "w", encoding="utf-8") as arquivo:
    json.dump({"__en__": tamanho - 2, "__pt__": tamanho - 1}, arquivo, indent=1)


def salvar(nome, nos, entradas, saidas, iniciais):
    grafo = helper.make_graph(nos, nome, entradas, saidas, iniciais)
    onnx_modelo = helper.make_model(grafo, opset_imports=[helper.make_opsetid("", 17)])
    onnx_modelo.ir_version = 8
    checker.check_model(onnx_modelo)
    save(onnx_modelo, os.path.join(pasta, nome + ".onnx"))


def entrada(nome, tipo, forma):
    return helper.make_tensor_value_info(nome, tipo, forma)


salvar(
    "encoder_model",
    [helper.make_node("Gather", ["identidade", "input_ids"], ["last_hidden_state"], axis=0)],
    [entrada("input_ids", TensorProto.INT64, ["lote", "origem"]),
     entrada("attention_mask", TensorProto.INT64, ["lote", "origem"])],
    [entrada("last_hidden_state", TensorProto.FLOAT, ["lote", "origem", tamanho])],
    [numpy_helper.from_array(np.eye(tamanho, dtype=np.float32), "identidade")])

salvar(
    "decoder_model",
    [helper.make_node("Shape", ["input_ids"], ["comprimento"], start=1, end=2),
     helper.make_node("Slice", ["encoder_hidden_states", "zero", "comprimento", "eixo"], ["logits"])],
    [entrada("input_ids", TensorProto.INT64, ["lote", "destino"]),
     entrada("encoder_hidden_states", TensorProto.FLOAT, ["lote", "origem", tamanho]),
     entrada("encoder_attention_mask", TensorProto.INT64, ["lote", "origem"])],
    [entrada("logits", TensorProto.FLOAT, ["lote", "destino", tamanho])],
    [numpy_helper.from_array(np.array([0], dtype=np.int64), "zero"),
     numpy_helper.from_array(np.array([1], dtype=np.int64), "eixo")])
